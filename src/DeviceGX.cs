/*
 * Drives a networked data recorder over a text command protocol and turns its buffered scan
 * records into per-scan byte arrays for the engine. DeviceGX delegates login, math and recording
 * control to a GXConfigurator. It reads records through ASCII commands whose binary replies land
 * in one shared receive buffer, where EndianConvertor and the marshalled structs at the end decode
 * the big-endian headers. Each ReadData call first checks the device's configuration keys and
 * readable record range, then requests up to a computed number of blocks and rebuilds each block
 * as status+alarm words followed by channel values. The communication object must be set with
 * SetupComm before anything sends a command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelviRix.Device;
using MelviRix.Data.Core;
using MelviRix.Utility;
using System.Runtime.InteropServices;
using MelviRix.Log;

namespace MelviRix.Device.GX
{
    /// <summary>
    /// Device adapter whose state is the current monitor settings, the configurator that shares its
    /// comm object, the last seen configuration keys and two scratch buffers reused on every call.
    /// </summary>
    public class DeviceGX : DeviceBase
    {
        #region 定数定義
        private const int SIZE_ChValue = 4;   // num of byte: 1 AD value
        private const int SIZE_ChData = 12;     // 1 AD value + time zone + status + alarm(4 level)

        private const int NUM_GXMaxBlock     = 1000;
        private const int GXMASK_Dst         = 0x0001;
        private const int TIME_GXYearBase    = 2000;

        private const int ALARMSTS_Mask = 0x0040;

        private const int CHKIND_GXMeas  = 0x0001;
        private const int CHKIND_GXMath  = 0x0002;
        private const int CHKIND_GXComm  = 0x0003;
        private const int CHKIND_GXMask  = 0x000f;

        //データタイプ
        private const int DATATYPE_GXFloat   = 0x00;
        private const int DATATYPE_GXLong    = 0x10;
        private const int DATATYPE_GXMask    = 0xF0;
        #endregion
        /// <summary>
        /// Replaced wholesale by UpdateDeviceConfig; groups are addressed by index into its
        /// MonitorGroups list everywhere below.
        /// </summary>
        DeviceMonitorSetting deviceSetting;
        GXConfigurator configurator;
            #region プロパティ
        /// <summary>
        /// Last key values parsed from the KEY line of an FStatEx reply; a change in either marks
        /// the device configuration as changed.
        /// </summary>
        protected int MonitorKey { get; private set; }
        protected int IOKey { get; private set; }
        /// <summary>
        /// Any connection type other than NET counts as serial here.
        /// </summary>
        protected bool IsSerialComm { get { return deviceSetting.ConnectionSetting.commType != DevCommType.NET; } }
        #endregion

        /// <summary>
        /// Every receive path writes into this buffer from offset 0 or appends to it, so each reply
        /// must be parsed before the next command is sent.
        /// </summary>
        byte[] recvBuffer = new byte[59392];
        /// <summary>
        /// Scratch area where ParseOneBlockData builds one converted scan before copying out just
        /// the bytes it filled.
        /// </summary>
        byte[] scanData = new byte[59392];
        IComm comm;

        /// <summary>
        /// GXを初期化します
        /// </summary>
        public DeviceGX(DevConnection connection)
        {
            // The connection is stored before anything else because ReadDeviceMonitorSetting later
            // copies it into each freshly read setting.
            deviceSetting = new DeviceMonitorSetting();
            deviceSetting.DeviceType = "GX";
            deviceSetting.ConnectionSetting = connection;

            configurator = new GXConfigurator("");

            // Both keys start at 0, so the first successful FStatEx read with nonzero keys reports
            // a key change.
            Initialize();
        }

        public void SetupComm(IComm comm) 
        {
            InternalSetupComm(comm);
        }

        public LoginErrorCode Login()
        {
            return InternalLogin();
        }

        public void Logout()
        {
            InternalLogout();
        }

        /// <summary>
        /// The interval is taken from the cached settings, and the call succeeds only for a
        /// strictly positive value; zero or negative returns false with the value still written
        /// out.
        /// </summary>
        public override bool GetRecordInterval(int monitorGroupIndex, out double recordInterval)
        {
            recordInterval = deviceSetting.MonitorGroups[monitorGroupIndex].RecordInterval;
            return recordInterval>0;
        }

        public override bool GetMonitorInterval(int monitorGroupIndex, out double monitorInterval)
        {
            monitorInterval = deviceSetting.MonitorGroups[monitorGroupIndex].MonitorInterval;
            return monitorInterval>0;
        }

        /// <summary>
        /// Returns an empty string until the configurator holds a Unit object.
        /// </summary>
        public override string GetDeviceSerialNo()
        {
            string serialNo = "";

            if (configurator.Unit != null)
            {
                serialNo = configurator.Unit.SerialNo;
            }

            return serialNo;
        }

        protected override void InitializeMonitorInfo()
        {
            //GX無し
        }

        /// <summary>
        /// Only a NET connection yields a port built from host and port; Serial and any other type
        /// leave it null.
        /// </summary>
        protected override ICommPort AllocCommPort()
        {
            ICommPort port = null;
            DevConnection conn = deviceSetting.ConnectionSetting;

            switch (conn.commType)
            {
                case DevCommType.Serial:
                    break;
                case DevCommType.NET:
                    port = AllocCommPort(CommType.NET, conn.host, conn.port);
                    break;
            }

            return port;
        }

        /// <summary>
        /// The same comm object is kept here for the raw FStatEx/FFifoCur exchanges and handed to
        /// the configurator for its own commands.
        /// </summary>
        protected override void InternalSetupComm(IComm comm)
        {
            this.comm = comm;

            configurator.SetupComm(comm);
        }

        protected override LoginErrorCode InternalLogin()
        {
            DevConnection connection = deviceSetting.ConnectionSetting;
            return configurator.Login(connection.userName, connection.userId, connection.password);            
        }

        protected override void InternalLogout()
        {
            configurator.Logout();
        }

        protected override bool InternalStartMath()
        {
            return configurator.StartMath();
        }

        protected override bool InternalStopMath()
        {
            return configurator.StopMath();
        }

        protected override bool InternalResetMath()
        {
            return configurator.ResetMath();
        }

        protected override bool InternalStartRecord()
        {
            return configurator.StartRecord();
        }

        /// <summary>
        /// After a successful stop command this polls once a second for up to 20 seconds. It
        /// succeeds only when the device reports the recording-ready flag cleared. A false return
        /// from the status query ends the wait with failure. A trailing 3-second pause always
        /// follows, so a call can take about 23 seconds.
        /// </summary>
        protected override bool InternalStopRecord()
        {
            bool result = false;

            if (configurator.StopRecord())
            {
                bool bRecReady = true;
                int cnt = 0;
                for (; cnt < 20; ++cnt)
                {
                    System.Threading.Thread.Sleep(1000);

                    if (configurator.IsRecordRunning(ref bRecReady) == false)
                        break;

                    if (bRecReady == false)
                    {
                        result = true;
                        break;
                    }
                }
                System.Threading.Thread.Sleep(3000);
            }
            return result;
        }

        /// <summary>
        /// Succeeds whenever the settings could be read, even if the key read fails. configChanged
        /// is true when the new settings differ from the old ones or when either key moved.
        /// </summary>
        protected override bool UpdateDeviceConfig(out bool configChanged)
        {
            bool result = false;

            configChanged = false;

            DeviceMonitorSetting setting = ReadDeviceMonitorSetting();
            if (setting != null)
            {
                configChanged = !IsSameMonitorSetting(deviceSetting, setting);

                // The new setting replaces the old one even when nothing differs, so values cached
                // on the old group objects, such as MaxBlockNum, are dropped with them.
                deviceSetting = setting;
                bool keyChanged = false;
                ReadConfigKey(out keyChanged);
                configChanged |= keyChanged;

                result = true;
            }

            return result;
        }

        protected override DeviceMonitorSetting GetDeviceMonitorSetting()
        {
            return deviceSetting;
        }
        
        /// <summary>
        /// Reads the next records of one monitor group. startNo and endNo are in/out record
        /// numbers, and -1 means "from the newest" or "up to the newest". On success endNo becomes
        /// the last record returned, e.g. startNo 100 with 50 blocks parsed gives endNo 149. When
        /// nothing new exists, endNo = startNo - 1 and the result is true. An unused group returns
        /// true with both numbers set to -1.
        /// </summary>
        protected override bool ReadData(int monitorGroupIndex, ref long startNo, ref long endNo, out List<byte[]> datas, out DateTime firstDataTime, out ReadDataError errorCode)
        {
            bool result = false;
            datas = new List<byte[]>();
            firstDataTime = DateTime.MinValue;
            errorCode = ReadDataError.NO_ERROR;

            if (deviceSetting != null)
            {
                if (deviceSetting.MonitorGroups[monitorGroupIndex].Used)
                {
                    bool keyChanged = false;
                    // Keys are checked before every read so records are never parsed against a
                    // channel layout the device has since changed; a failed key query returns
                    // false with NO_ERROR.
                    if (ReadConfigKey(out keyChanged))
                    {
                        if (keyChanged == false)
                        {
                            bool hasData = false;
                            bool configChanged = false;
                            if (GetValidDataRange(monitorGroupIndex, ref startNo, ref endNo, out hasData, out configChanged))
                            {
                                if (hasData && configChanged == false)
                                {
                                    long dataNum = 0;
                                    result = ReadData(monitorGroupIndex, startNo, out dataNum, out datas, out firstDataTime, out errorCode);
                                    if (result)
                                    {
                                        endNo = startNo + dataNum - 1;
                                    }
                                }
                                else
                                {
                                    // endNo one below startNo signals an empty read; only the
                                    // no-new-data case counts as success, while a start number
                                    // outside the readable range reports CONFIG_CHANGED and fails.
                                    endNo = startNo - 1;
                                    if (configChanged)
                                    {
                                        errorCode = ReadDataError.CONFIG_CHANGED;
                                    }
                                    if (hasData == false && configChanged == false)
                                    {
                                        result = true;
                                    }
                                }
                            }
                            else
                            {
                                errorCode = ReadDataError.FAIL_GET_VALIDDATRANGE;
                            }
                        }
                        else
                        {
                            errorCode = ReadDataError.CONFIG_CHANGED;
                        }
                    }
                }
                else
                {
                    result = true;
                    startNo = -1;
                    endNo = -1;
                }
            }

            return result;
        }
         #region private methods
        private void Initialize()
        {
            MonitorKey = 0;
            IOKey = 0;
        }

        /// <summary>
        /// Returns null when the configurator cannot read the device, which UpdateDeviceConfig
        /// treats as failure. Otherwise it builds one group setting per device monitor group, in
        /// device order, with channels taken from the unit's collect-channel list.
        /// </summary>
        private DeviceMonitorSetting ReadDeviceMonitorSetting()
        {
            DeviceMonitorSetting setting = null;

            if (configurator.ReadDeviceSetting(null)== GXCommError.OK)
            {
                setting = new DeviceMonitorSetting();
                setting.DeviceType = "GX";
                setting.ConnectionSetting = deviceSetting.ConnectionSetting;
                for (int cnt = 0; cnt < configurator.Unit.MonitorGroups.Count; ++cnt)
                {
                    GXMonitorGroup srcGroup = configurator.Unit.MonitorGroups[cnt];
                    MonitorGroupSetting group = new MonitorGroupSetting();
                    group.MonirotGroupNo = srcGroup.MonitorGroupNo;
                    group.MonitorInterval = srcGroup.MonitorInterval;
                    group.RecordInterval = srcGroup.RecordingSetting.recordInterval;
                    group.DataLength = srcGroup.RecordingSetting.dataLength;
                    group.Channels = configurator.Unit.MakeGroupCollectChannels(srcGroup.MonitorGroupNo);
                    setting.MonitorGroups.Add(group);
                }
            }
            return setting;
        }

        /// <summary>
        /// Settings match only if device type, every connection field, group count and each group
        /// compared by position are equal; a reordered group list counts as a change.
        /// </summary>
        private bool IsSameMonitorSetting(DeviceMonitorSetting settingA, DeviceMonitorSetting settingB)
        {
            bool result = false;

            if (settingA.DeviceType == settingB.DeviceType
                && IsSame(settingA.ConnectionSetting, settingB.ConnectionSetting)
                && settingA.MonitorGroups.Count == settingB.MonitorGroups.Count)
            {
                result = true;

                for (int cnt = 0; cnt < settingA.MonitorGroups.Count && result; ++cnt)
                {
                    result = IsSame(settingA.MonitorGroups[cnt], settingB.MonitorGroups[cnt]);
                }
            }
            return result;
        }

        private bool IsSame(DevConnection infoA, DevConnection infoB)
        {
            return infoA.commType == infoB.commType
                && infoA.extraInfo == infoB.extraInfo
                && infoA.host == infoB.host
                && infoA.password == infoB.password
                && infoA.port == infoB.port
                && infoA.userId == infoB.userId
                && infoA.userName == infoB.userName;
        }

        /// <summary>
        /// Only the two intervals and the channel list are compared; DataLength and the group
        /// number do not affect the result.
        /// </summary>
        private bool IsSame(MonitorGroupSetting settingA, MonitorGroupSetting settingB)
        {
            bool result = false;

            if (settingA.MonitorInterval == settingB.MonitorInterval
                && settingA.RecordInterval == settingB.RecordInterval
                && settingA.Channels.Count == settingB.Channels.Count)
            {
                result = true;

                for (int cnt = 0; cnt < settingA.Channels.Count && result; ++cnt)
                {
                    result = IsSame(settingA.Channels[cnt], settingB.Channels[cnt]);
                }
            }

            return result;
        }

        /// <summary>
        /// Channels are compared position by position on decimal point, number and type only.
        /// </summary>
        private bool IsSame(ChannelInfo chA, ChannelInfo chB)
        {
            return (chA.decimalPoint == chB.decimalPoint
                && chA.no == chB.no
                && chA.type == chB.type);
        }

        /// <summary>
        /// Returns true whenever the command exchange succeeded, even if the reply lacks a KEY line
        /// or parses badly. In those cases keyChanged stays false.
        /// </summary>
        private bool ReadConfigKey(out bool keyChanged)
        {
            keyChanged = false;

            string response;
            string cmd = "FStatEx,0";       // get status information of real-time function. (0: measuring status)
            if (SendAndRecvMultiLine(cmd, out response))
            {
                if (response.Length > 0)
                {
                    string[] lines = response.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    // SendAndRecvMultiLine has already stripped the final CRLF, so the split
                    // yields "EA" first and "EN" last with no empty trailing element.
                    if (lines.Length > 2
                        && lines[0] == "EA"
                        && lines[lines.Length - 1] == "EN")
                    {
                        for (int cnt = 1; cnt < lines.Length - 1; ++cnt)
                        {
                            if (lines[cnt].StartsWith("KEY,"))
                            {
                                // The text after "KEY," is split on colons and fields 2 and 3 are
                                // read, e.g. "KEY,0:0:5:7" sets MonitorKey 5 and IOKey 7.
                                // Unparsable or missing fields leave the stored keys untouched.
                                string[] keys = lines[cnt].Substring(4, lines[cnt].Length - 4).Split(':');

                                int key = 0;
                                if (keys.Length > 2 && int.TryParse(keys[2], out key) && MonitorKey != key)
                                {
                                    keyChanged = true;
                                    MonitorKey = key;
                                }
                                if (keys.Length > 3 && int.TryParse(keys[3], out key) && IOKey != key)
                                {
                                    keyChanged = true;
                                    IOKey = key;
                                }
                                break;
                            }
                        }
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Fails only when the range query fails. An oldest and newest of both 0 is treated as an
        /// empty buffer: no data, no config change.
        /// </summary>
        private bool GetValidDataRange(int monitorGroupIndex, ref long startNo, ref long endNo, out bool hasData, out bool configChanged)
        {
            bool result = false;
            hasData = false;
            configChanged = false;
            long oldestNo = 0;
            long newestNo = 0;

            if (ReadReadableDataNoRange(monitorGroupIndex, out oldestNo, out newestNo))
            {
                if (oldestNo != newestNo || oldestNo!=0)
                {
                    if (startNo == -1)
                    {
                        // A start of -1 begins at the newest record, so a fresh reader picks up
                        // live data instead of the whole backlog.
                        startNo = newestNo;
                    }
                    if (startNo < oldestNo)
                    {
                        // When startNo has fallen below the oldest record, the read resumes about
                        // five seconds of records past the oldest, clamped to the newest. For
                        // example, a 0.5 s interval skips round(5/0.5) = 10 records, so oldest
                        // 1000 gives start 1010.
                        double interval = GetGroupInterval(monitorGroupIndex);
                        startNo = oldestNo + (long)Math.Round(5.0 / interval);
                        if(startNo>newestNo)
                        {
                            startNo = newestNo;
                        }
                    }
                    if (endNo == -1)
                    {
                        endNo = newestNo;
                    }
                    if (startNo >= oldestNo && startNo <= newestNo)
                    {
                        hasData = true;
                    }
                    else if (startNo == newestNo + 1)
                    {
                        hasData = false;
                    }
                    else
                    {
                        configChanged = true;
                    }
                }
                else
                {
                    hasData = false;
                }
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Both outputs are -1 unless a binary reply longer than 8 bytes arrives and its header
        /// checks out.
        /// </summary>
        private bool ReadReadableDataNoRange(int monitorGroupIndex, out long oldestNo, out long newestNo)
        {
            string cmd = string.Format("FFifoCur,1,{0}", deviceSetting.MonitorGroups[monitorGroupIndex].MonirotGroupNo);
            int length = 0;
            bool result = SendAndRecvBinaryData(cmd, out length);

            oldestNo = -1;
            newestNo = -1;

            if (result)
            {
                if (length > 8)
                {
                    result = ParseReadableDataNoRange(recvBuffer, length, out oldestNo, out newestNo);
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// The binary header sits after 4 leading bytes. Its size field must equal the reply length
        /// minus 8, e.g. a 40-byte reply needs size 32. The record range follows the 12-byte
        /// marshalled header plus 8 more bytes, at offset 24.
        /// </summary>
        private bool ParseReadableDataNoRange(byte[] buf, int length, out long oldestNo, out long newestNo)
        {
            oldestNo = -1;
            newestNo = -1;
            bool result = false;
            int nextPos = 4; //GXf etherヘッダ飛ばし用
            BinaryHeader header = StructBytesConvertor.BytesToStruct<BinaryHeader>(buf, nextPos);
            EndianConvertor.Convert(ref header);

            if (header.size == length - nextPos - 4) //etherヘッダの長さ分-4
            {
                nextPos += Marshal.SizeOf(header) + 8;  //headerとターミネータのleeseize+8分ずらす

                DataNoRange range = StructBytesConvertor.BytesToStruct<DataNoRange>(buf, nextPos);
                EndianConvertor.Convert(ref range);

                oldestNo = range.oldestNo;
                newestNo = range.newestNo;
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Falls back to 1.0 second when no groups exist or the stored interval is zero or
        /// negative. This keeps the 5.0 / interval skip above finite.
        /// </summary>
        private double GetGroupInterval(int monitorGroupIndex)
        {
            double result = 1.0;

            if (deviceSetting != null && deviceSetting.MonitorGroups != null && deviceSetting.MonitorGroups.Count > 0)
            {
                result = deviceSetting.MonitorGroups[monitorGroupIndex].MonitorInterval;
            }
            if (result <= 0)
            {
                result = 1.0;
            }

            return result;
        }

        /// <summary>
        /// Requests a block batch starting at startDataNo, limited to MaxBlockNum blocks.
        /// MaxBlockNum is computed once per group setting object and cached on it. A send or
        /// receive failure reports FAIL_FSTATEX, while a reply of 8 bytes or less fails with
        /// NO_ERROR.
        /// </summary>
        private bool ReadData(int monitorGroupIndex, long startDataNo, out long dataNum, out List<byte[]> datas, out DateTime firstDataTime, out ReadDataError errorCode)
        {
            dataNum = 0;
            datas = null;
            firstDataTime = DateTime.MinValue;
            errorCode = ReadDataError.NO_ERROR;
            MonitorGroupSetting groupSetting = deviceSetting.MonitorGroups[monitorGroupIndex];

            if(groupSetting.MaxBlockNum<0)
            {
                groupSetting.MaxBlockNum = CalcMaxBlockNum(monitorGroupIndex);
            }
            string cmd = string.Format("FFifoCur,0,{0},0001,C500,{1},-1,{2}", groupSetting.MonirotGroupNo, startDataNo, groupSetting.MaxBlockNum);
            int length = 0;
            bool result = SendAndRecvBinaryData(cmd, out length);

            if (result)
            {
                if (length > 8)
                {
                    result = ParseData(monitorGroupIndex, recvBuffer, length, groupSetting.Channels.Count, groupSetting.MonitorInterval, out dataNum, out datas, out firstDataTime, out errorCode);
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                errorCode = ReadDataError.FAIL_FSTATEX;
            }

            return result;
        }

        /// <summary>
        /// Validates the reply header, checks every block lies inside the received length, and
        /// takes the first block's time as firstDataTime. It then converts blocks in order until
        /// one fails. Zero blocks succeeds with dataNum 0 and datas left null. An unreadable first
        /// timestamp fails with NO_ERROR.
        /// </summary>
        private bool ParseData(int monitorGroupIndex, byte[] buf, int length,int chNum, double interval, out long dataNum, out List<byte[]> datas, out DateTime firstDataTime, out ReadDataError errorCode)
        {
            bool result = false;
            dataNum = 0;
            datas = null;
            firstDataTime = DateTime.MinValue;
            errorCode = ReadDataError.NO_ERROR;
            int nextPos = 4; //GXf etherヘッダ飛ばし
            BinaryHeader header = StructBytesConvertor.BytesToStruct<BinaryHeader>(buf, nextPos);
            EndianConvertor.Convert(ref header);

            if (header.size == length - nextPos - 4) //etherヘッダの長さ分-4
            {
                // Unlike the range reply, the packet header follows the 12-byte binary header
                // directly, at offset 16.
                nextPos += Marshal.SizeOf(header);  //headerサイズ分ずらす
                DataPacketHeader dataHeader = StructBytesConvertor.BytesToStruct<DataPacketHeader>(buf, nextPos);
                EndianConvertor.Convert(ref dataHeader);

                if (dataHeader.dataBlockNum > 0)
                {
                    nextPos += Marshal.SizeOf(dataHeader);
                    if (dataHeader.dataBlockSize < Marshal.SizeOf(typeof(DataBlockHeader))
                        || nextPos + (long)dataHeader.dataBlockNum * dataHeader.dataBlockSize > length
                        || length > buf.Length)
                    {
                        errorCode = ReadDataError.FAIL_PARSE_DATA;
                        return false;
                    }
                    DataBlockHeader blockHeader = StructBytesConvertor.BytesToStruct<DataBlockHeader>(buf, nextPos);
                    EndianConvertor.Convert(ref blockHeader);

                    firstDataTime = CalcFirstDataTime(blockHeader);
                    if (firstDataTime!=DateTime.MinValue)
                    {
                        // Starting one interval before the first block makes the first block pass
                        // the same exact-spacing check as the rest.
                        DateTime preDataTime = firstDataTime.AddSeconds(-interval);

                        // Each channel takes 12 bytes after the 16-byte block header, e.g. a block
                        // size of 112 gives (112 - 16) / 12 = 8 channels; it must equal the
                        // configured count or CH_NUM_DIFFER is reported.
                        long fifoChNum = (dataHeader.dataBlockSize - Marshal.SizeOf(typeof(DataBlockHeader))) / SIZE_ChData;
                        if (fifoChNum == chNum)
                        {
                            result = true;
                            int j = 0;
                            datas = new List<byte[]>();
                            // The loop stops after the first failing block, but j has already
                            // advanced past it, so dataNum includes that block. The overall result
                            // is then false and the caller leaves endNo unchanged.
                            for (; j < dataHeader.dataBlockNum && result; ++j)
                            {
                                bool bTimeChanged = false;
                                byte[] oneBlockData = null;
                                result = ParseOneBlockData(monitorGroupIndex, fifoChNum, preDataTime, interval, recvBuffer, nextPos, out oneBlockData, out bTimeChanged);
                                if (result)
                                {
                                    datas.Add(oneBlockData);
                                }
                                else
                                {
                                    errorCode = ReadDataError.FAIL_PARSE_DATA;
                                }
                                if (bTimeChanged)
                                {
                                    // A time gap overrides FAIL_PARSE_DATA, because a block with
                                    // an off-schedule time also makes ParseOneBlockData return
                                    // false.
                                    errorCode =  ReadDataError.TIME_CHANGED;
                                }
                                preDataTime = preDataTime.AddSeconds(interval);
                                nextPos += dataHeader.dataBlockSize;
                            }
                            dataNum = j;
                        }
                        else
                        {
                            errorCode = ReadDataError.CH_NUM_DIFFER;
                        }
                    }
                } 
                else
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the timestamp with the year offset from 2000. Any out-of-range field makes the
        /// constructor throw, which is caught and turned into DateTime.MinValue as the failure
        /// marker.
        /// </summary>
        private DateTime CalcFirstDataTime(DataBlockHeader firstBlockHeader)
        {
            DateTime time = DateTime.MinValue;

            try
            {
                time = new DateTime(firstBlockHeader.time.year + TIME_GXYearBase, firstBlockHeader.time.mon, firstBlockHeader.time.day, firstBlockHeader.time.hour, firstBlockHeader.time.min, firstBlockHeader.time.sec, firstBlockHeader.time.msec);
            }
            catch { }

            return time;
        }

        /// <summary>
        /// Converts one source block into the engine's scan layout. Every channel yields a 2-byte
        /// status word, then 1 byte for a digital channel or 4 value bytes otherwise. The result is
        /// built in the shared scanData buffer and copied out at its exact length. A timestamp that
        /// does not land exactly one interval after preDataTime returns false with timeChanged set.
        /// </summary>
        private bool ParseOneBlockData(int monitorGroupIndex, long fifoChNum, DateTime preDataTime, double interval, byte[] buf, int srcDataPos, out byte[] oneScanData, out bool timeChanged)
        {
            bool result = false;
            oneScanData = null;
            timeChanged = false;
            int dstDataPos = 0;
            DataBlockHeader blockHeader = StructBytesConvertor.BytesToStruct<DataBlockHeader>(buf, srcDataPos);
            EndianConvertor.Convert(ref blockHeader);

            DateTime scanTime = DateTime.MinValue;
            try
            {
                scanTime = new DateTime(blockHeader.time.year + TIME_GXYearBase, blockHeader.time.mon, blockHeader.time.day, blockHeader.time.hour, blockHeader.time.min, blockHeader.time.sec, blockHeader.time.msec);
            }
            catch { }
            if (scanTime != DateTime.MinValue)
            {
                if (IsTimeChanged(preDataTime, scanTime, interval) == false)
                {
                    srcDataPos += Marshal.SizeOf(typeof(DataBlockHeader));

                    for (int chNo = 0; chNo < fifoChNum; ++chNo)
                    {
                        // Each 12-byte channel record is read as: one skipped byte, one status
                        // byte at offset 1, three skipped bytes, four alarm bytes at offsets 4-7,
                        // and the value at offsets 8-11.
                        ++srcDataPos;   //Valueの格納位置移動

                        // 書き込みpayloadヘッダ情報格納------------------------------------------------------------
                        //status
                        ushort sts = GXStatusHelper.ConvertStatus(buf[srcDataPos]);
                        srcDataPos += 3;    //統計値、LE-6V用status
                        //alarm
                        ushort alarm = ConvertAlarm(buf, srcDataPos);
                        srcDataPos += 4;
                        // ConvertStatus places the status in the high byte and the alarm flags
                        // occupy bits 0-3, so OR-ing keeps both; BitConverter then writes the word
                        // in host byte order.
                        sts |= alarm;
                        byte[] stsAlarm = BitConverter.GetBytes(sts);
                        Array.Copy(stsAlarm, 0, scanData, dstDataPos, stsAlarm.Length);
                        dstDataPos += stsAlarm.Length;
                        // payload格納
                        if (IsDigitalChannel(monitorGroupIndex, chNo))
                        {
                            // A digital channel keeps only the last, least significant byte of its
                            // big-endian value.
                            scanData[dstDataPos] = buf[srcDataPos + SIZE_ChValue - 1];
                            srcDataPos += SIZE_ChValue;
                            ++dstDataPos;
                        }
                        else
                        {
                            // The four big-endian value bytes are written reversed, e.g. 00 00 01
                            // 2C becomes 2C 01 00 00, the little-endian form of 300.
                            for (int j = SIZE_ChValue - 1; j >= 0; --j)
                            {
                                scanData[dstDataPos + SIZE_ChValue - 1 - j] = buf[srcDataPos + j];
                            }
                            srcDataPos += SIZE_ChValue;
                            dstDataPos += SIZE_ChValue;
                        }
                    }
                    if (dstDataPos > 0)
                    {
                        oneScanData = new byte[dstDataPos];
                        Array.Copy(scanData, oneScanData, dstDataPos);
                    }

                    result = true;
                }
                else
                {
                    timeChanged = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Requires exact equality, so any jitter, skipped scan or clock adjustment between blocks
        /// counts as a time change.
        /// </summary>
        private bool IsTimeChanged(DateTime preDataTime, DateTime curDataTime, double interval)
        {
            return curDataTime != preDataTime.AddSeconds(interval);
        }

        /// <summary>
        ///  アラームフラグを変換する。
        /// </summary>
        /// <param name="buf">変換するデータ</param>
        /// <param name="startPos">データの開始位置</param>
        /// <returns>変換した値</returns>
        private ushort ConvertAlarm(byte[] buf, int startPos)
        {
            ushort result = 0;
            ushort[] MASK_Alarm = { 0x0001, 0x0002, 0x0004, 0x0008 };

            for (int cnt = 0; cnt < MASK_Alarm.Length; ++cnt)
            {
                if ((buf[startPos + cnt] & ALARMSTS_Mask) != 0)
                {
                    result |= MASK_Alarm[cnt];
                }                
            }

            return result;
        }

        /// <summary>
        /// The block limit is the smaller of two counts. The first is how many converted scans fit
        /// in 49152 bytes; the second is how many raw blocks fit after the binary and packet
        /// headers, minus 2 more bytes. The result is then capped at NUM_GXMaxBlock. For 10
        /// channels with 2 digital, scans are 16 + 6*8 + 3*2 = 70 bytes, giving 702. Blocks are 16
        /// + 12*10 = 136 bytes, giving 49134 / 136 = 361, so the limit is 361.
        /// </summary>
        private int CalcMaxBlockNum(int monitorGroupIndex)
        {
            int chNum = deviceSetting.MonitorGroups[monitorGroupIndex].Channels.Count;

            int digitalChNum = 0;
            for (int cnt = 0; cnt < chNum; ++cnt)
            {
                if (IsDigitalChannel(monitorGroupIndex, cnt))
                {
                    ++digitalChNum;
                }
            }

            //GXの1bmp文のサイズは49152(EtherHeader+C500ヘッダ+ヘッダ8byte+データ部)、1ValueのSIZEは4byte
            int scanDataLength = (Marshal.SizeOf(typeof(UTCTime)) + (6 * (chNum - digitalChNum)) + (3 * digitalChNum));  //時間[bytes]+（ステータス[2bytes] + Valueサイズ）*optionでないチャンネル数
            // Scans that fit in the C500 block's data part
            int maxScanNum = 49152 / scanDataLength;

            // 1ブロックのデータサイズ、サイズはDataBlockHeaderを含む
            int block_data_size = Marshal.SizeOf(typeof(DataBlockHeader)) + (SIZE_ChData * chNum);
            // 応答データ中の最大1ブロック数  2.0
            int maxDataBlockNum = (49152 - Marshal.SizeOf(typeof(BinaryHeader)) - Marshal.SizeOf(typeof(DataPacketHeader)) - 2) / block_data_size;

            // 最大のブロック数  2.0
            int maxBlockNum = maxScanNum > maxDataBlockNum ? maxDataBlockNum : maxScanNum;

            return maxBlockNum > NUM_GXMaxBlock ? NUM_GXMaxBlock : maxBlockNum;
        }
        /// <summary>
        /// A channel counts as digital only when both bits of 0x0201 are set in its type; an index
        /// outside the channel list returns false.
        /// </summary>
        private bool IsDigitalChannel(int monitorGroupIndex, int chIndex)
        {
            bool result = false;

            if (chIndex >= 0 && chIndex < deviceSetting.MonitorGroups[monitorGroupIndex].Channels.Count)
            {
                result = ((deviceSetting.MonitorGroups[monitorGroupIndex].Channels[chIndex].type & 0x0201) == 0x0201);
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Sends one CRLF-terminated command and reads a single reply chunk; any reply other than
        /// "E0" is logged, though the return value reflects only transport success.
        /// </summary>
        private bool SendAndRecvOneLine(string command, out string response)
        {
            response = "";

            command += "\r\n";
            byte[] cmdBytes = Encoding.UTF8.GetBytes(command);
            bool result = comm.Send(cmdBytes, cmdBytes.Length);

            LogWriter.Instance.WriteDebugLog(EventLogEntryType.INFORMATION, string.Format("SendCommand:{0}", command));

            if (result)
            {
                result = Receive(out response);
            }

            if (result == false || response != "E0")
            {
                LogWriter.Instance.WriteDebugLog(EventLogEntryType.INFORMATION, string.Format("RecvCommand error:{0}", response));
            }
            return result;
        }

        /// <summary>
        /// The logging check compares the whole multi-line text with "E0", so a full multi-line
        /// reply is logged through the error path as well.
        /// </summary>
        private bool SendAndRecvMultiLine(string command, out string response)
        {
            response = "";

            command += "\r\n";
            byte[] cmdBytes = Encoding.UTF8.GetBytes(command);
            bool result = comm.Send(cmdBytes, cmdBytes.Length);

            LogWriter.Instance.WriteDebugLog(EventLogEntryType.INFORMATION, string.Format("SendCommand:{0}", command));

            while (result)
            {
                int length = 0;
                result = comm.Receive(recvBuffer, ref length);
                if (result)
                {
                    response += Encoding.UTF8.GetString(recvBuffer, 0, length);
                }

                // Accumulates received chunks whole until the text ends with the "EN" line, whose
                // CRLF is then stripped, or until a receive fails.
                if (response.EndsWith("EN\r\n"))
                {
                    response = response.Substring(0, response.Length - 2);
                    break;
                }
            }

            if (result == false || response != "E0")
            {
                LogWriter.Instance.WriteDebugLog(EventLogEntryType.INFORMATION, string.Format("RecvCommand error:{0}", response));
            }

            return result;
        }

        /// <summary>
        /// On a reply containing the "EB" line, the first chunk is topped up to 8 bytes if needed.
        /// The big-endian int at offset 4, the same field parsed later as BinaryHeader.size, then
        /// gives the payload size. The loop receives until size + 8 bytes are buffered, e.g. size
        /// 1000 waits for 1008 bytes. Without "EB" the first chunk is returned as received.
        /// </summary>
        private bool SendAndRecvBinaryData(string command, out int length)
        {
            command += "\r\n";

            byte[] cmdBytes = Encoding.UTF8.GetBytes(command);
            bool result = comm.Send(cmdBytes, cmdBytes.Length);

            LogWriter.Instance.WriteDebugLog(EventLogEntryType.INFORMATION, string.Format("SendCommand:{0}",command));

            length = 0;
            string head = "";
            if (result)
            {
                // 最初の2行を受信
                result = Receive(out head, out length);

                // エラー無しは"E0\r\nEB\r\n"
                if (result && head.Contains("EB\r\n"))
                {
                    int recv = 0;

                    // レスポンスのデータ長を読み込み
                    if (length < 8)
                    {
                        result = comm.Receive(recvBuffer, length, 8 - length, ref recv);
                        length += recv;
                    }

                    // レスポンスのデータ長
                    int blockSize = System.BitConverter.ToInt32(recvBuffer, 4);
                    blockSize = EndianConvertor.Convert(blockSize);   //変換
                    // Rejecting sizes that cannot fit keeps the receive loop inside recvBuffer.
                    if (blockSize < 0 || blockSize > recvBuffer.Length - 8)
                    {
                        result = false;
                    }
                    int datalength = blockSize + 8;

                    // 残りパケット
                    while (result && length < datalength)
                    {
                        recv = 0;
                        // Each further receive asks for at most 8192 bytes and never more than the
                        // space left in the buffer.
                        result = comm.Receive(recvBuffer, length, Math.Min(8192, recvBuffer.Length - length), ref recv);
                        if (result)
                        {
                            length += recv;
                        }
                    }
                }
            }

            if (!result)
            {
                LogWriter.Instance.WriteDebugLog(EventLogEntryType.INFORMATION, string.Format("RecvCommand error:{0}", head));
            }

            return result;
        }

        /// <summary>
        /// Reads one chunk and drops its last two characters as the CRLF terminator. A chunk of two
        /// bytes or fewer gives an empty string while still passing on the transport result.
        /// </summary>
        private bool Receive(out string response)
        {
            int length = 0;
            bool result = comm.Receive(recvBuffer, ref length);

            if (result && length > 2)
            {
                response = Encoding.UTF8.GetString(recvBuffer, 0, length);
                response = response.Substring(0, response.Length - 2);

                return result;
            }
            else
            {
                response = "";
                return result;
            }
        }

        // 複数行の応答の最初の行を受信して文字列を返す
        private bool Receive(out string response, out int length)
        {
            length = 0;
            bool result = comm.Receive(recvBuffer, ref length);

            if (result && length > 2)
            {
                response = Encoding.UTF8.GetString(recvBuffer, 0, length);
                response = response.Substring(0, response.Length - 2);

                return result;
            }
            else
            {
                response = "";
                return result;
            }
        }
    }

    /// <summary>
    /// Converts between the device's big-endian wire format and host order. On a little-endian host
    /// every overload reverses the byte order. The struct overloads convert only multi-byte fields,
    /// in place.
    /// </summary>
    internal class EndianConvertor
    {
        /// <summary>
        /// The two reserved fields are left in wire order.
        /// </summary>
        public static void Convert(ref BinaryHeader header)
        {
            header.size = Convert(header.size);
            header.flag = Convert(header.flag);
            header.headCheckSum = Convert(header.headCheckSum);
        }

        /// <summary>
        /// Only msec in the time part needs swapping; the other date fields are single bytes.
        /// </summary>
        public static void Convert(ref DataBlockHeader header)
        {
            EndianConvertor.Convert(ref header.time);
            header.extraInfo = Convert(header.extraInfo);
        }

        public static void Convert(ref DataPacketHeader header)
        {
            header.dataBlockNum = Convert(header.dataBlockNum);
            header.dataBlockSize = Convert(header.dataBlockSize);
        }

        public static void Convert(ref UTCTime time)
        {
            time.time = Convert(time.time);
            time.milliSec = Convert(time.milliSec);
            time.microSec = Convert(time.microSec);
        }

        public static void Convert(ref DataNoRange range)
        {
            range.oldestNo = Convert(range.oldestNo);
            range.newestNo = Convert(range.newestNo);
        }

        public static void Convert(ref DataBlockTime time)
        {
            time.msec = Convert(time.msec);
        }

        public static short Convert(short value)
        {
            // HostToNetworkOrder swaps bytes only on a little-endian host, while the byte-array
            // based overloads below reverse unconditionally.
            return System.Net.IPAddress.HostToNetworkOrder(value);
        }

        public static ushort Convert(ushort value)
        {
            return System.BitConverter.ToUInt16(Convert(System.BitConverter.GetBytes(value)), 0);
        }

        public static int Convert(int value)
        {
            return System.Net.IPAddress.HostToNetworkOrder(value);
        }

        public static uint Convert(uint value)
        {
            return System.BitConverter.ToUInt32(Convert(System.BitConverter.GetBytes(value)), 0);
        }

        public static long Convert(long value)
        {
            return System.BitConverter.ToInt64(Convert(System.BitConverter.GetBytes(value)), 0);
        }

        public static ulong Convert(ulong value)
        {
            return System.BitConverter.ToUInt64(Convert(System.BitConverter.GetBytes(value)), 0);
        }

        public static float Convert(float value)
        {
            return System.BitConverter.ToSingle(Convert(System.BitConverter.GetBytes(value)), 0);
        }

        public static double Convert(double value)
        {
            return System.BitConverter.ToDouble(Convert(System.BitConverter.GetBytes(value)), 0);
        }

        public static char Convert(char value)
        {
            return System.BitConverter.ToChar(Convert(System.BitConverter.GetBytes(value)), 0);
        }

        /// <summary>
        /// Reverses the two bytes of each character separately; the character order is kept.
        /// </summary>
        public static string Convert(string value)
        {
            string cnv = "";
            for (int cnt = 0; cnt < value.Length; ++cnt)
            {
                cnv += Convert(value[cnt]).ToString();
            }
            return cnv;
        }

        /// <summary>
        /// Returns a new array with the bytes in reverse order and leaves the input untouched.
        /// </summary>
        private static byte[] Convert(byte[] value)
        {
            int length = value.Length;
            byte[] destination = new byte[length];
            for (int cnt = 0; cnt < length; ++cnt)
            {
                destination[cnt] = value[length - cnt - 1];
            }
            return destination;
        }
    }

    /// <summary>
    /// Maps a device data status code to the engine's DataStatus value, placed in the high byte of
    /// a 16-bit word.
    /// </summary>
    internal class GXStatusHelper
    {
        private const int DATASTS_GXADCorrectionErrMask = 0x00000020;

        private const ushort DATASTS_GXNoErr = 0x0000;
        private const ushort DATASTS_GXSkip = 0x0001;
        private const ushort DATASTS_GXPlusOver = 0x0002;
        private const ushort DATASTS_GXMinusOver = 0x0003;
        private const ushort DATASTS_GXPlusBurnOut = 0x0004;
        private const ushort DATASTS_GXMinusBurnOut = 0x0005;
        private const ushort DATASTS_GXADErr = 0x0006;
        private const ushort DATASTS_GXInvalid = 0x0007;//GX400用無演算？
        private const ushort DATASTS_GXNaN = 0x0010;
        private const ushort DATASTS_GXCommErr = 0x0011;//GX無線専用通信エラー

        /// <summary>
        /// Looked up by exact match on the device code; the communication-error code is mapped to
        /// NORMAL, and both burn-out codes map to PLUS_OPEN.
        /// </summary>
        private static GXDataStsPair[] dataStsTable = new GXDataStsPair[]
        {
            new GXDataStsPair(DATASTS_GXNoErr, DataStatus.NORMAL),
            new GXDataStsPair(DATASTS_GXSkip, DataStatus.EXIST_LOCALLY_DISCONNECTED_CHANNEL),
            new GXDataStsPair(DATASTS_GXPlusOver, DataStatus.PLUS_OVER_RANGE),
            new GXDataStsPair(DATASTS_GXMinusOver, DataStatus.MINUS_OVER_RANGE),
            new GXDataStsPair(DATASTS_GXPlusBurnOut, DataStatus.PLUS_OPEN),
            new GXDataStsPair(DATASTS_GXMinusBurnOut, DataStatus.PLUS_OPEN),
            new GXDataStsPair(DATASTS_GXADErr, DataStatus.PRECORRECT_FAILURE),
            new GXDataStsPair(DATASTS_GXInvalid, DataStatus.OTHER_ERROR),
            new GXDataStsPair(DATASTS_GXNaN, DataStatus.MATH_SKIP),
            new GXDataStsPair(DATASTS_GXCommErr, DataStatus.NORMAL)
        };
        /// <summary>
        /// The 0x20 bit takes priority and yields PRECORRECT_FAILURE regardless of the other bits.
        /// Otherwise an exact table match is used, and unmatched codes stay NORMAL. For example,
        /// 0x02 returns PLUS_OVER_RANGE shifted left by 8.
        /// </summary>
        public static ushort ConvertStatus(ushort gxDataSts)
        {
            DataStatus engineDataSts = DataStatus.NORMAL;

            if ((gxDataSts & DATASTS_GXADCorrectionErrMask) != 0)
            {
                engineDataSts = DataStatus.PRECORRECT_FAILURE;
            }
            else
            {
                for (int i = 0; i < dataStsTable.Length; i++)
                {
                    if (gxDataSts == dataStsTable[i].gxDataSts)
                    {
                        engineDataSts = dataStsTable[i].engineDataSts;
                        break;
                    }
                }
            }

            return (ushort)((int)engineDataSts << 8);
        }
    }

    internal struct GXDataStsPair
    {
        public ushort gxDataSts;
        public DataStatus engineDataSts;

        public GXDataStsPair(ushort gxDataSts, DataStatus engineDataSts)
        {
            this.gxDataSts = gxDataSts;
            this.engineDataSts = engineDataSts;
        }
    }

    /// <summary>
    /// Marshals to 12 bytes, which ParseData and ParseReadableDataNoRange use as the offset past
    /// this header.
    /// </summary>
    internal struct BinaryHeader
    {
        public UInt32 size;
        public UInt16 flag;			///< flag (bit0～5 reserved)
        public UInt16 reserved0;
        public UInt16 reserved1;
        public UInt16 headCheckSum; ///< header's check sum

    }
    /// <summary>
    /// Marshals to 16 bytes: an 8-byte time part followed by the 8-aligned Int64, matching the
    /// fixed part of each data block.
    /// </summary>
    internal struct DataBlockHeader
    {
        public DataBlockTime time;
        public Int64 extraInfo;		///< bit0:daylightsavingstime
    }
    /// <summary>
    /// Year is stored as an offset added to TIME_GXYearBase; msec is the only multi-byte field and
    /// follows the six single-byte fields.
    /// </summary>
    internal struct DataBlockTime
    {
        public Byte year;	///< now year - 2000
        public Byte mon;	///< now month
        public Byte day;	///< now date
        public Byte hour;	///< now time
        public Byte min;	///< now time
        public Byte sec;	///< now time
        public Int16 msec;	///< now time
    }
    /// <summary>
    /// Record numbers read after the header of an FFifoCur,1 reply; both 0 is treated as an empty
    /// buffer by GetValidDataRange.
    /// </summary>
    internal struct DataNoRange
    {
        public Int64 oldestNo;	///< oldest data No.
        public Int64 newestNo;	///< latest data No
    }
    /// <summary>
    /// Both fields are big-endian on the wire and limited to 65535 blocks or bytes per packet by
    /// their type.
    /// </summary>
    internal struct DataPacketHeader
    {
        public UInt16 dataBlockNum;	///< number of data block
        public UInt16 dataBlockSize;	///< size of data block
    }
    /// <summary>
    /// Its marshalled size of 16 bytes is used in CalcMaxBlockNum as the timestamp cost of one
    /// converted scan.
    /// </summary>
    internal struct UTCTime
    {
        public Int64 time;
        public Int32 milliSec;
        public Int32 microSec;
    }
}
