// Stand-in for the GX paperless recorder, not part of the product. It answers the commands of
// ../shared/gx-protocol.md on 127.0.0.1 from a plain settings file, so that the driver can run here.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace GXRecorderStub
{
    public class RecorderServer : IDisposable
    {
        private class Group
        {
            public int No;
            public long IntervalMs;
            public List<int> Channels = new List<int>();
            public long NextNo = 1;
            public Queue<KeyValuePair<long, byte[]>> Fifo = new Queue<KeyValuePair<long, byte[]>>();

            /// <summary>The 16-byte block header, then 12 bytes a channel.</summary>
            public int BlockSize { get { return 16 + 12 * Channels.Count; } }
        }

        private class Settings
        {
            public string Serial = "";
            public string User = "";
            public int FifoSize = 100;
            public List<string> ChannelLines = new List<string>();
            public List<string> GroupLines = new List<string>();
            public Dictionary<int, int> ChannelTypes = new Dictionary<int, int>();
            public Dictionary<int, long[]> Values = new Dictionary<int, long[]>();
            public List<Group> Groups = new List<Group>();
        }

        private readonly string settingsPath;
        private readonly object sync = new object();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly Dictionary<int, int> mathCounts = new Dictionary<int, int>();
        private TcpListener listener;
        private string settingsText;
        private Settings settings;
        private DateTime fifoStart;
        private int monitorKey;
        private int ioKey;
        private bool recording;
        private bool mathRunning;

        public RecorderServer(string settingsPath)
        {
            this.settingsPath = settingsPath;
        }

        public int Port { get; private set; }

        /// <summary>Listens on 127.0.0.1:port; port 0 takes a free one (see Port).</summary>
        public void Start(int port)
        {
            // Unlike a real recorder, this one takes its serial number, channels, groups and
            // values from this text file, which Answer reads again before every command.
            settingsText = File.ReadAllText(settingsPath);
            settings = Parse(settingsText);
            monitorKey = 1;
            ioKey = 1;
            fifoStart = Now();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            listener.Stop();
            lock (sync)
            {
                clients.ForEach(c => c.Dispose());
            }
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                lock (sync)
                {
                    clients.Add(client);
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    byte[] reply;
                    lock (sync)
                    {
                        reply = Answer(line);
                    }
                    stream.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            finally
            {
                lock (sync)
                {
                    clients.Remove(client);
                }
                client.Dispose();
            }
        }

        private byte[] Answer(string line)
        {
            ReloadIfChanged();
            // A real recorder samples on its own clock; here records are made only when a command
            // arrives, all that are due at once, each stamped as if taken every IntervalMs from
            // fifoStart.
            Advance(DateTime.Now);

            string[] p = line.Split(',');
            switch (p[0])
            {
                case "CLogin":
                    return Reply(p.Length == 4 && line.Substring(7) == settings.User ? "E0" : "E1,3");
                case "CLogout":
                    return Reply("E0");
                case "OMath":
                    if (p.Length != 2 || (p[1] != "0" && p[1] != "1" && p[1] != "2"))
                    {
                        return Reply("E1,2");
                    }
                    if (p[1] == "2")
                    {
                        mathCounts.Clear();
                    }
                    else
                    {
                        mathRunning = p[1] == "0";
                    }
                    return Reply("E0");
                case "ORec":
                    if (p.Length != 2 || (p[1] != "0" && p[1] != "1"))
                    {
                        return Reply("E1,2");
                    }
                    recording = p[1] == "0";
                    return Reply("E0");
                case "FStatEx":
                    return Reply("EA", string.Format("REC,{0}", recording ? 1 : 0), string.Format("MATH,{0}", mathRunning ? 1 : 0),
                        string.Format("KEY,0:0:{0}:{1}", monitorKey, ioKey), "EN");
                case "FSysConf":
                    return Reply(new[] { "EA", "SERIAL," + settings.Serial }.Concat(settings.ChannelLines).Append("EN").ToArray());
                case "FMonGroup":
                    return Reply(new[] { "EA" }.Concat(settings.GroupLines).Append("EN").ToArray());
                case "FFifoCur":
                    return FifoCurrent(p);
                default:
                    return Reply("E1,1");
            }
        }

        private byte[] FifoCurrent(string[] p)
        {
            int groupNo;
            Group group = null;
            if (p.Length > 2 && int.TryParse(p[2], out groupNo))
            {
                group = settings.Groups.Find(g => g.No == groupNo);
            }
            long oldest = group != null && group.Fifo.Count > 0 ? group.Fifo.Peek().Key : 0;
            long newest = group != null && group.Fifo.Count > 0 ? group.NextNo - 1 : 0;

            if (group != null && p.Length == 3 && p[1] == "1")
            {
                byte[] body = new byte[24];
                BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(8), oldest);
                BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(16), newest);
                return Binary(body);
            }

            long start;
            int max;
            if (group != null && p.Length == 8 && p[1] == "0" && p[3] == "0001" && p[4] == "C500" && p[6] == "-1"
                && long.TryParse(p[5], out start) && int.TryParse(p[7], out max) && max > 0
                && start >= oldest && start <= newest + 1 && start > 0)
            {
                List<byte[]> blocks = group.Fifo.Where(r => r.Key >= start && r.Key < start + max).Select(r => r.Value).ToList();
                byte[] body = new byte[4 + blocks.Count * group.BlockSize];
                BinaryPrimitives.WriteUInt16BigEndian(body, (ushort)blocks.Count);
                BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(2), (ushort)group.BlockSize);
                int pos = 4;
                foreach (byte[] block in blocks)
                {
                    block.CopyTo(body, pos);
                    pos += block.Length;
                }
                return Binary(body);
            }
            return Reply(p.Length > 1 && (p[1] == "0" || p[1] == "1") ? "E1,2" : "E1,1");
        }

        /// <summary>Takes every record that is due by now into the FIFOs.</summary>
        private void Advance(DateTime now)
        {
            foreach (Group group in settings.Groups)
            {
                DateTime time;
                while ((time = fifoStart.AddMilliseconds((group.NextNo - 1) * group.IntervalMs)) <= now)
                {
                    int count;
                    mathCounts.TryGetValue(group.No, out count);
                    if (mathRunning)
                    {
                        mathCounts[group.No] = ++count;
                    }
                    group.Fifo.Enqueue(new KeyValuePair<long, byte[]>(group.NextNo, MakeBlock(group, group.NextNo, time, count)));
                    if (group.Fifo.Count > settings.FifoSize)
                    {
                        group.Fifo.Dequeue();
                    }
                    group.NextNo++;
                }
            }
        }

        private byte[] MakeBlock(Group group, long no, DateTime time, int mathCount)
        {
            byte[] block = new byte[group.BlockSize];
            block[0] = (byte)(time.Year - 2000);
            block[1] = (byte)time.Month;
            block[2] = (byte)time.Day;
            block[3] = (byte)time.Hour;
            block[4] = (byte)time.Minute;
            block[5] = (byte)time.Second;
            BinaryPrimitives.WriteInt16BigEndian(block.AsSpan(6), (short)time.Millisecond);
            BinaryPrimitives.WriteInt64BigEndian(block.AsSpan(8), time.IsDaylightSavingTime() ? 1 : 0);

            for (int i = 0; i < group.Channels.Count; i++)
            {
                int pos = 16 + 12 * i;
                int ch = group.Channels[i];
                int type;
                settings.ChannelTypes.TryGetValue(ch, out type);
                long[] v;
                if ((type & 0x0f) == 2)
                {
                    BinaryPrimitives.WriteInt32BigEndian(block.AsSpan(pos + 8), mathCount);
                }
                else if (settings.Values.TryGetValue(ch, out v))
                {
                    block[pos + 1] = (byte)v[2];
                    for (int level = 0; level < 4; level++)
                    {
                        block[pos + 4 + level] = (byte)(((v[3] >> level) & 1) != 0 ? 0x40 : 0);
                    }
                    // Channel values are not measured but follow the VALUE line linearly: with 100
                    // and 5 as its first two numbers, record 3 holds 100 + 5 × 2 = 110.
                    BinaryPrimitives.WriteInt32BigEndian(block.AsSpan(pos + 8), (int)(v[0] + v[1] * (no - 1)));
                }
            }
            return block;
        }

        private void ReloadIfChanged()
        {
            string text;
            Settings next;
            try
            {
                text = File.ReadAllText(settingsPath);
                if (text == settingsText)
                {
                    return;
                }
                next = Parse(text);
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is IndexOutOfRangeException)
            {
                return;     // being written: keep the settings in force
            }

            if (!next.GroupLines.SequenceEqual(settings.GroupLines))
            {
                monitorKey++;
            }
            if (!next.ChannelLines.SequenceEqual(settings.ChannelLines))
            {
                ioKey++;
            }
            settingsText = text;
            settings = next;
            fifoStart = Now();
        }

        private static Settings Parse(string text)
        {
            Settings s = new Settings();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Split('#')[0].Trim();
                string[] p = line.Split(',');
                switch (p[0])
                {
                    case "SERIAL":
                        s.Serial = p[1];
                        break;
                    case "USER":
                        s.User = line.Substring(5);
                        break;
                    case "FIFO":
                        s.FifoSize = int.Parse(p[1]);
                        break;
                    case "CH":
                        s.ChannelTypes[int.Parse(p[1])] = int.Parse(p[2]);
                        s.ChannelLines.Add(line);
                        break;
                    case "GROUP":
                        Group group = new Group();
                        group.No = int.Parse(p[1]);
                        group.IntervalMs = (long)Math.Round(double.Parse(p[2], CultureInfo.InvariantCulture) * 1000);
                        if (group.IntervalMs <= 0)
                        {
                            throw new FormatException("monitor interval: " + line);
                        }
                        group.Channels = p[5].Split(':', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                        s.Groups.Add(group);
                        s.GroupLines.Add(line);
                        break;
                    case "VALUE":
                        s.Values[int.Parse(p[1])] = p.Skip(2).Take(4).Select(long.Parse).ToArray();
                        break;
                }
            }
            return s;
        }

        private static DateTime Now()
        {
            DateTime now = DateTime.Now;
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond));
        }

        private static byte[] Reply(params string[] lines)
        {
            return Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n");
        }

        /// <summary>EB, the 12-byte header (size = bytes after the size field), then the body.</summary>
        public static byte[] Binary(byte[] body)
        {
            byte[] reply = new byte[16 + body.Length];
            Encoding.ASCII.GetBytes("EB\r\n").CopyTo(reply, 0);
            BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), (uint)(8 + body.Length));
            body.CopyTo(reply, 16);
            return reply;
        }
    }
}
