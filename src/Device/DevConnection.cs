namespace MelviRix.Device
{
    public enum DevCommType
    {
        Serial,
        NET
    }

    public enum CommType
    {
        NET
    }

    /// <summary>
    /// How a device is reached and who logs in to it.
    /// </summary>
    public class DevConnection
    {
        public DevCommType commType;
        public string host;
        public int port;
        public string userName;
        public string userId;
        public string password;
        public string extraInfo;
    }
}
