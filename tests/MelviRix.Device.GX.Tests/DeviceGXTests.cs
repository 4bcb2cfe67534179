/*
 * Runs DeviceGX against a RecorderServer built from a settings file written to a temp path, and
 * checks connect, login, configuration, math and record control, and data reads, chained the way a
 * caller would chain them. The constructor gives each test a fresh file and server, and Dispose
 * stops the server and deletes the file. Configured is the common preamble of Connect, Login and
 * UpdateConfig; Read wraps ReadMonitorData and asserts that it succeeds with NO_ERROR. The
 * UpdateConfig test rewrites the settings file mid-test, so the device's configuration changes
 * under an already configured DeviceGX.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GXRecorderStub;
using MelviRix.Data.Core;
using MelviRix.Device;
using MelviRix.Device.GX;
using Xunit;

namespace MelviRix.Device.GX.Tests
{
    /// <summary>
    /// Each job of DeviceGX, joined as the engine joins it, against the recorder stand-in.
    /// Group 1 takes a record every 0.1 s, group 2 one a minute, group 3 has no channels.
    /// </summary>
    public class DeviceGXTests : IDisposable
    {
        /// <summary>
        /// GROUP lines give the number, monitor interval, record interval, data length and
        /// channels; UpdateConfig_ReadsGroups asserts that group 2's 60, 30 and 600 come back as
        /// monitor interval, record interval and data length.
        /// </summary>
        private const string Settings =
            "SERIAL,T0001\nUSER,tester,0042,pw\nFIFO,5\n" +
            "CH,1,1,1\nCH,2,513,0\nCH,3,2,0\n" +
            "GROUP,1,0.1,1,60,1:2:3\nGROUP,2,60,30,600,1\nGROUP,3,1,1,60,\n" +
            "VALUE,1,100,2,2,5\nVALUE,2,1,1,0,0\n";

        /// <summary>
        /// A new temp file for each test instance; xUnit creates one instance per test, so a test
        /// can rewrite the file without touching the others.
        /// </summary>
        private readonly string settingsPath = Path.GetTempFileName();
        private readonly RecorderServer recorder;

        public DeviceGXTests()
        {
            File.WriteAllText(settingsPath, Settings);
            recorder = new RecorderServer(settingsPath);
            // NewDevice connects to recorder.Port, so the tests follow whatever port the server
            // ends up on after Start(0).
            recorder.Start(0);
        }

        public void Dispose()
        {
            // The server is disposed first, then the file it was built from is deleted.
            recorder.Dispose();
            File.Delete(settingsPath);
        }

        /// <summary>
        /// The defaults give a NET connection with the credentials of the USER line; the tests vary
        /// only the type and the password.
        /// </summary>
        private DeviceGX NewDevice(DevCommType commType = DevCommType.NET, string password = "pw")
        {
            DevConnection connection = new DevConnection();
            connection.commType = commType;
            connection.host = "127.0.0.1";
            connection.port = recorder.Port;
            connection.userName = "tester";
            connection.userId = "0042";
            connection.password = password;
            return new DeviceGX(connection);
        }

        private DeviceGX Configured()
        {
            DeviceGX device = NewDevice();
            Assert.True(device.Connect());
            Assert.Equal(LoginErrorCode.SUCCESS, device.Login());
            bool changed;
            Assert.True(device.UpdateConfig(out changed));
            return device;
        }

        /// <summary>
        /// endNo goes in as -1; ReadMonitorData writes back the start and end numbers actually
        /// read, and callers chain these into the next start.
        /// </summary>
        private static List<byte[]> Read(DeviceGX device, int groupIndex, ref long startNo, out long endNo)
        {
            endNo = -1;
            List<byte[]> datas;
            DateTime firstDataTime;
            ReadDataError error;
            Assert.True(device.ReadMonitorData(groupIndex, ref startNo, ref endNo, out datas, out firstDataTime, out error));
            Assert.Equal(ReadDataError.NO_ERROR, error);
            return datas;
        }

        /// <summary>The math channel (ch 3) of group 1's newest record.</summary>
        private static int NewestMathValue(DeviceGX device)
        {
            // -1 asks for the newest data; ReadData_FromTheNewest gets a real number back in
            // startNo.
            long startNo = -1;
            long endNo;
            List<byte[]> datas = Read(device, 0, ref startNo, out endNo);
            // Offset 11 is channel 3's value in the 15-byte record: channel 1 takes bytes 0 to 5,
            // channel 2 a 2-byte status and a 1-byte value (6 to 8), and channel 3 its status at 9
            // and 10.
            return BitConverter.ToInt32(datas[datas.Count - 1], 11);
        }

        [Fact]
        public void Connect_OpensTcpPortOnlyForANetConnectionThatAnswers()
        {
            DeviceGX device = NewDevice();
            Assert.True(device.Connect());
            device.Disconnect();

            // A serial connection fails even with the server up, and after Dispose a NET
            // connection fails too.
            Assert.False(NewDevice(DevCommType.Serial).Connect());
            recorder.Dispose();
            Assert.False(NewDevice().Connect());
        }

        [Fact]
        public void Login_SucceedsForTheUserAndIsRefusedForAWrongPassword()
        {
            DeviceGX device = NewDevice();
            Assert.True(device.Connect());
            Assert.Equal(LoginErrorCode.SUCCESS, device.Login());
            device.Logout();

            DeviceGX wrong = NewDevice(password: "nope");
            Assert.True(wrong.Connect());
            Assert.Equal(LoginErrorCode.LOGIN_FAILED, wrong.Login());
        }

        [Fact]
        public void UpdateConfig_ReadsGroupsAndChannelsAndReportsAChangedDevice()
        {
            DeviceGX device = NewDevice();
            Assert.True(device.Connect());
            bool changed;
            Assert.True(device.UpdateConfig(out changed));
            // The first configuration read counts as a change; a second read with nothing altered
            // reports none.
            Assert.True(changed);

            Assert.Equal("T0001", device.GetDeviceSerialNo());
            List<MonitorGroupSetting> groups = device.GetMonitorSetting().MonitorGroups;
            Assert.Equal(new[] { 1, 2, 3 }, groups.ConvertAll(g => g.MonirotGroupNo));
            Assert.Equal(0.1, groups[0].MonitorInterval);
            Assert.Equal(600, groups[1].DataLength);
            Assert.Equal(new[] { "1/1/1", "2/513/0", "3/2/0" }, groups[0].Channels.ConvertAll(c => c.no + "/" + c.type + "/" + c.decimalPoint));
            double interval;
            // Both getters take the group index 1, which is group 2, whose line gives 30 and 60.
            Assert.True(device.GetRecordInterval(1, out interval));
            Assert.Equal(30, interval);
            Assert.True(device.GetMonitorInterval(1, out interval));
            Assert.Equal(60, interval);

            Assert.True(device.UpdateConfig(out changed));
            Assert.False(changed);

            // Dropping channel 3 from group 1 changes the device under DeviceGX; the next read
            // must fail with CONFIG_CHANGED until UpdateConfig picks up the two channels.
            File.WriteAllText(settingsPath, Settings.Replace("GROUP,1,0.1,1,60,1:2:3", "GROUP,1,0.1,1,60,1:2"));
            long startNo = -1;
            long endNo = -1;
            List<byte[]> datas;
            DateTime firstDataTime;
            ReadDataError error;
            Assert.False(device.ReadMonitorData(0, ref startNo, ref endNo, out datas, out firstDataTime, out error));
            Assert.Equal(ReadDataError.CONFIG_CHANGED, error);
            Assert.True(device.UpdateConfig(out changed));
            Assert.True(changed);
            Assert.Equal(2, device.GetMonitorSetting().MonitorGroups[0].Channels.Count);
        }

        [Fact]
        public void Math_CountsWhileRunningHoldsWhileStoppedAndRestartsAfterReset()
        {
            DeviceGX device = Configured();
            Assert.True(device.StartMath());
            // At one record every 0.1 s, 350 ms leaves room for the math value to reach at least
            // 2.
            Thread.Sleep(350);
            int running = NewestMathValue(device);
            Assert.True(running >= 2, "math counted " + running);

            Assert.True(device.StopMath());
            Thread.Sleep(250);
            int stopped = NewestMathValue(device);
            // The stop can land after the value just read, so the value can only have grown; 250
            // ms later it must not have moved.
            Assert.True(stopped >= running);
            Thread.Sleep(250);
            Assert.Equal(stopped, NewestMathValue(device));

            Assert.True(device.ResetMath());
            Thread.Sleep(250);
            // After a reset the stopped math reads 0, and it counts again only once it is started.
            Assert.Equal(0, NewestMathValue(device));
            Assert.True(device.StartMath());
            Thread.Sleep(250);
            Assert.True(NewestMathValue(device) >= 1);
        }

        [Fact]
        public void Record_StopsOnceTheDeviceReportsItStopped()
        {
            DeviceGX device = Configured();
            Assert.True(device.StartRecord());
            Assert.True(device.StopRecord());
        }

        [Fact]
        public void ReadData_FromTheNewestThenOnFromWhereItEnded()
        {
            DeviceGX device = Configured();
            // 200 ms lets several 0.1 s records build up, so the newest read starts at 2 or later.
            Thread.Sleep(200);
            long startNo = -1;
            long endNo;
            List<byte[]> datas = Read(device, 0, ref startNo, out endNo);
            Assert.True(startNo >= 2);
            Assert.Equal(endNo - startNo + 1, datas.Count);

            Thread.Sleep(250);
            // The next start is one past the last end, and the read must keep that start rather
            // than jump to the newest.
            long next = endNo + 1;
            startNo = next;
            datas = Read(device, 0, ref startNo, out endNo);
            Assert.Equal(next, startNo);
            Assert.True(datas.Count >= 2);
            Assert.Equal(startNo + datas.Count - 1, endNo);

            // ch 1: plus over with alarm levels 1 and 3, value 100 + 2 (n - 1); ch 2 is digital
            // (one byte, 1 + (n - 1)); ch 3 is math, not running.
            for (int k = 0; k < datas.Count; ++k)
            {
                long n = startNo + k;
                byte[] record = datas[k];
                Assert.Equal(15, record.Length);
                Assert.Equal((ushort)(((int)DataStatus.PLUS_OVER_RANGE << 8) | 0x05), BitConverter.ToUInt16(record, 0));
                Assert.Equal(100 + 2 * (n - 1), BitConverter.ToInt32(record, 2));
                Assert.Equal(0, BitConverter.ToUInt16(record, 6));
                Assert.Equal((byte)n, record[8]);
                Assert.Equal(0, BitConverter.ToInt32(record, 11));
            }
        }

        [Fact]
        public void ReadData_NothingNewAnOverwrittenStartAndAnUnusedGroup()
        {
            DeviceGX device = Configured();
            long startNo = -1;
            long endNo;
            // Group 2 takes one record a minute, so a fresh server holds only record 1.
            Assert.Single(Read(device, 1, ref startNo, out endNo));
            Assert.Equal(1, endNo);

            startNo = 2;
            // Asking past the newest record gives no records and leaves endNo at the newest
            // number.
            Assert.Empty(Read(device, 1, ref startNo, out endNo));
            Assert.Equal(1, endNo);

            // Five records a FIFO: after 0.7 s record 1 is gone, and the read restarts at the
            // newest, since 5 s past the oldest lies beyond it.
            Thread.Sleep(700);
            startNo = 1;
            List<byte[]> datas = Read(device, 0, ref startNo, out endNo);
            // Record 1 has been overwritten, and the read hands back a start of 7 or later.
            Assert.True(startNo >= 7);
            Assert.Equal(endNo - startNo + 1, datas.Count);

            startNo = 5;
            // Group 3 has no channels, so even a start of 5 reads nothing and both numbers come
            // back as -1.
            Assert.Empty(Read(device, 2, ref startNo, out endNo));
            Assert.Equal(-1, startNo);
            Assert.Equal(-1, endNo);
        }
    }
}
