using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Device.GX
{
    /// <summary>
    /// The recorder's configuration as GXConfigurator last read it.
    /// </summary>
    public class GXUnit
    {
        public string SerialNo { get; set; } = "";
        public List<ChannelInfo> Channels { get; } = new List<ChannelInfo>();
        public List<GXMonitorGroup> MonitorGroups { get; } = new List<GXMonitorGroup>();

        /// <summary>
        /// The channels of a monitor group, in the group's order. A channel number that the unit
        /// does not hold is left out.
        /// </summary>
        public List<ChannelInfo> MakeGroupCollectChannels(int groupNo)
        {
            List<ChannelInfo> result = new List<ChannelInfo>();
            GXMonitorGroup group = MonitorGroups.Find(g => g.MonitorGroupNo == groupNo);

            if (group != null)
            {
                foreach (int chNo in group.ChannelNos)
                {
                    ChannelInfo ch = Channels.Find(c => c.no == chNo);
                    if (ch != null)
                    {
                        result.Add(ch);
                    }
                }
            }

            return result;
        }
    }

    public class GXMonitorGroup
    {
        public int MonitorGroupNo { get; set; }
        public double MonitorInterval { get; set; }
        public GXRecordingSetting RecordingSetting { get; } = new GXRecordingSetting();
        public List<int> ChannelNos { get; } = new List<int>();
    }

    /// <summary>
    /// Record interval and data length, in seconds.
    /// </summary>
    public class GXRecordingSetting
    {
        public double recordInterval;
        public int dataLength;
    }
}
