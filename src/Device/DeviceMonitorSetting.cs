using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Device
{
    /// <summary>
    /// What the engine monitors on one device: its connection and its monitor groups.
    /// </summary>
    public class DeviceMonitorSetting
    {
        public string DeviceType { get; set; }
        public DevConnection ConnectionSetting { get; set; }
        public List<MonitorGroupSetting> MonitorGroups { get; set; } = new List<MonitorGroupSetting>();
    }

    /// <summary>
    /// One monitor group. Intervals and data length are in seconds.
    /// </summary>
    public class MonitorGroupSetting
    {
        public int MonirotGroupNo { get; set; }
        public double MonitorInterval { get; set; }
        public double RecordInterval { get; set; }
        public int DataLength { get; set; }
        public List<ChannelInfo> Channels { get; set; } = new List<ChannelInfo>();

        /// <summary>
        /// Blocks asked for in one read; negative until the device driver has computed it.
        /// </summary>
        public int MaxBlockNum { get; set; } = -1;

        /// <summary>
        /// A group is used when it has channels.
        /// </summary>
        public bool Used { get { return Channels != null && Channels.Count > 0; } }
    }
}
