/*
 * Carries a device link over one TcpClient. Open connects to the host and port given at
 * construction and keeps the client's stream, Send writes the whole buffer, and each Receive makes
 * a single stream read. Close disposes the client and drops the stream, after which every Send and
 * Receive returns false until Open succeeds again. I/O errors become false returns instead of
 * exceptions.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace MelviRix.Device
{
    /// <summary>
    /// A comm port over TCP. A read waits at most ReceiveTimeoutMs, so a silent device cannot hang
    /// its caller.
    /// </summary>
    public class TcpCommPort : ICommPort
    {
        private const int ReceiveTimeoutMs = 5000;

        private readonly string host;
        private readonly int port;
        private TcpClient client;
        private NetworkStream stream;

        public TcpCommPort(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public bool Open()
        {
            try
            {
                client = new TcpClient();
                // Set before connecting; it bounds reads only, so neither Connect nor Write is
                // limited by it.
                client.ReceiveTimeout = ReceiveTimeoutMs;
                client.Connect(host, port);
                stream = client.GetStream();
                return true;
            }
            catch (SocketException)
            {
                Close();
                return false;
            }
        }

        public void Close()
        {
            if (client != null)
            {
                client.Dispose();
            }
            client = null;
            stream = null;
        }

        public bool Send(byte[] data, int length)
        {
            if (stream == null)
            {
                return false;
            }
            try
            {
                stream.Write(data, 0, length);
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                return false;
            }
        }

        public bool Receive(byte[] buffer, ref int length)
        {
            return Receive(buffer, 0, buffer.Length, ref length);
        }

        public bool Receive(byte[] buffer, int offset, int size, ref int length)
        {
            // Zeroed first so that any false return reports no bytes.
            length = 0;
            if (stream == null)
            {
                return false;
            }
            try
            {
                length = stream.Read(buffer, offset, size);
                // Read returns 0 once the peer has closed the connection, and that is reported as
                // a failure.
                return length > 0;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
