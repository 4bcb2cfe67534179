// Stand-in for the GX paperless recorder, not part of the product: see RecorderServer.cs.
using System;
using System.Threading;

namespace GXRecorderStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[1], out port))
            {
                Console.Error.WriteLine("usage: GXRecorder <settings file> <port>");
                return 2;
            }

            RecorderServer server = new RecorderServer(args[0]);
            server.Start(port);
            Console.WriteLine("GX recorder stand-in listening on 127.0.0.1:{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
