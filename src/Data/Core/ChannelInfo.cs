namespace MelviRix.Data.Core
{
    /// <summary>
    /// One channel of a device. type is the device's channel type word.
    /// </summary>
    public class ChannelInfo
    {
        public int no;
        public int type;
        public int decimalPoint;
    }

    /// <summary>
    /// The engine's data status; each value fits in one byte.
    /// </summary>
    public enum DataStatus
    {
        NORMAL = 0,
        EXIST_LOCALLY_DISCONNECTED_CHANNEL,
        PLUS_OVER_RANGE,
        MINUS_OVER_RANGE,
        PLUS_OPEN,
        PRECORRECT_FAILURE,
        OTHER_ERROR,
        MATH_SKIP
    }
}
