namespace MelviRix.Device
{
    /// <summary>
    /// A link to a device. Each call returns false when the link fails, is closed, or nothing
    /// arrives within the receive timeout.
    /// </summary>
    public interface IComm
    {
        bool Send(byte[] data, int length);

        /// <summary>
        /// One read of whatever has arrived, into the buffer from index 0; length is the number of
        /// bytes read.
        /// </summary>
        bool Receive(byte[] buffer, ref int length);

        /// <summary>
        /// One read of at most size bytes into the buffer from offset.
        /// </summary>
        bool Receive(byte[] buffer, int offset, int size, ref int length);
    }

    /// <summary>
    /// A link that is opened and closed by the device that uses it.
    /// </summary>
    public interface ICommPort : IComm
    {
        bool Open();
        void Close();
    }
}
