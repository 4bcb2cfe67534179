/*
 * Runs a GX recorder through one monitoring session from the command line. The five arguments fill
 * a DevConnection, and the DeviceGX built on it is connected, logged in and asked for its
 * configuration, whose monitor groups and channels are printed. Math and recording are then
 * started. For five rounds, one second apart, each group is read from the record after the last
 * one read, and each record is printed with its number, its time and its channels decoded by
 * FormatRecord. Recording and math are then stopped, math is reset, and the device is logged out
 * and disconnected, with exit code 2 for bad arguments, 1 when connecting or logging in fails, and
 * 0 otherwise.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.Device;
using MelviRix.Device.GX;

namespace GXExample
{
    /// <summary>
    /// Drives DeviceGX as the engine does: connect, log in, read the configuration, start math and
    /// recording, read every group once a second, then stop and disconnect.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 5 || !int.TryParse(args[1], out port))
            {
                Console.Error.WriteLine("usage: GXExample <host> <port> <user name> <user ID> <password>");
                return 2;
            }

            DevConnection connection = new DevConnection();
            connection.commType = DevCommType.NET;
            connection.host = args[0];
            connection.port = port;
            connection.userName = args[2];
            connection.userId = args[3];
            connection.password = args[4];
            connection.extraInfo = "";

            DeviceGX device = new DeviceGX(connection);
            if (device.Connect() == false)
            {
                Console.WriteLine("Connect failed");
                return 1;
            }
            LoginErrorCode login = device.Login();
            Console.WriteLine("Login: {0}", login);
            if (login != LoginErrorCode.SUCCESS)
            {
                // A refused login still needs Disconnect, because Connect has already succeeded.
                device.Disconnect();
                return 1;
            }

            bool configChanged;
            // Arguments are evaluated left to right, so configChanged is read only after
            // UpdateConfig has set it.
            Console.WriteLine("UpdateConfig: {0} (changed: {1})", device.UpdateConfig(out configChanged), configChanged);
            Console.WriteLine("Serial no: {0}", device.GetDeviceSerialNo());
            List<MonitorGroupSetting> groups = device.GetMonitorSetting().MonitorGroups;
            foreach (MonitorGroupSetting group in groups)
            {
                Console.WriteLine("Group {0}: monitor {1} s, record {2} s, data length {3} s", group.MonirotGroupNo, group.MonitorInterval, group.RecordInterval, group.DataLength);
                foreach (ChannelInfo ch in group.Channels)
                {
                    Console.WriteLine("  ch {0}: type 0x{1:X4}, decimal point {2}", ch.no, ch.type, ch.decimalPoint);
                }
            }

            Console.WriteLine("StartMath: {0}", device.StartMath());
            Console.WriteLine("StartRecord: {0}", device.StartRecord());

            // -1 is passed as the start number on each group's first read; after a good read, the
            // next start is one past the endNo it returned (endNo 12 gives 13).
            long[] nextNo = new long[groups.Count];
            Array.Fill(nextNo, -1L);
            for (int second = 0; second < 5; ++second)
            {
                Thread.Sleep(1000);
                for (int index = 0; index < groups.Count; ++index)
                {
                    long startNo = nextNo[index];
                    long endNo = -1;
                    List<byte[]> datas;
                    DateTime firstDataTime;
                    ReadDataError error;
                    // A failed read leaves nextNo as it was, so the next round asks for the same
                    // records again.
                    if (device.ReadMonitorData(index, ref startNo, ref endNo, out datas, out firstDataTime, out error) == false)
                    {
                        Console.WriteLine("Group {0}: read failed: {1}", groups[index].MonirotGroupNo, error);
                        continue;
                    }
                    if (startNo < 0)
                    {
                        continue;   // not used
                    }
                    for (int k = 0; k < datas.Count; ++k)
                    {
                        // Records are taken as evenly spaced: with a monitor interval of 0.5 s,
                        // record k = 3 is stamped 1.5 s after firstDataTime.
                        DateTime time = firstDataTime.AddSeconds(k * groups[index].MonitorInterval);
                        Console.WriteLine("Group {0} #{1} {2:yyyy-MM-dd HH:mm:ss.fff}{3}", groups[index].MonirotGroupNo, startNo + k, time, FormatRecord(groups[index].Channels, datas[k]));
                    }
                    nextNo[index] = endNo + 1;
                }
            }

            // Shutdown runs in the reverse order of start-up: recording, then math, then the
            // session and the link.
            Console.WriteLine("StopRecord: {0}", device.StopRecord());
            Console.WriteLine("StopMath: {0}", device.StopMath());
            Console.WriteLine("ResetMath: {0}", device.ResetMath());
            device.Logout();
            device.Disconnect();
            return 0;
        }

        /// <summary>
        /// Per channel: the status/alarm word (host order), then the value, 4 bytes little-endian or
        /// 1 byte for a digital channel.
        /// </summary>
        private static string FormatRecord(List<ChannelInfo> channels, byte[] data)
        {
            StringBuilder text = new StringBuilder();
            int pos = 0;
            foreach (ChannelInfo ch in channels)
            {
                // BitConverter reads in the machine's byte order, while the value below is read as
                // little-endian on any machine; data too short for a channel makes either read
                // throw.
                ushort word = BitConverter.ToUInt16(data, pos);
                pos += 2;
                long value;
                // The one-byte form needs both bits 0x0200 and 0x0001 set; every other type takes
                // four bytes, so each channel takes 3 or 6 bytes of data.
                if ((ch.type & 0x0201) == 0x0201)
                {
                    value = data[pos];
                    pos += 1;
                }
                else
                {
                    value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos));
                    pos += 4;
                }
                // A value of 12345 with decimalPoint 2 gives 123.45, shown with exactly two
                // decimals and a point in any culture.
                string shown = (value / Math.Pow(10, ch.decimalPoint)).ToString("F" + ch.decimalPoint, CultureInfo.InvariantCulture);
                text.AppendFormat("  ch{0}=0x{1:X4}/{2}", ch.no, word, shown);
            }
            return text.ToString();
        }
    }
}
