/*
 * Drives a recorder by sending line-based ASCII commands over the IComm given to SetupComm. Every
 * operation goes through SendCommand, which sends one CR LF terminated command and gathers
 * received chunks until a whole reply has arrived. Execute counts a command as successful only
 * when the reply is exactly E0. ReadLines accepts only EA-framed output and returns the lines
 * between its first and last lines. ReadDeviceSetting reads the system configuration and then the
 * monitor groups, parses both into a fresh GXUnit, and publishes it to Unit only when both parse.
 */
using System;
using System.Globalization;
using System.Text;
using MelviRix.Data.Core;

namespace MelviRix.Device.GX
{
    public enum GXCommError
    {
        OK,
        COMM_ERROR,     // nothing sent, or no whole reply
        COMMAND_ERROR,  // the recorder refused the command (E1)
        PARSE_ERROR     // a data line could not be read
    }

    /// <summary>
    /// Sends the recorder's setting and operation commands over the comm handed to SetupComm.
    /// </summary>
    public class GXConfigurator
    {
        private readonly string name;
        /// <summary>
        /// Reused for every receive of this instance; each chunk is decoded into the reply before
        /// the next receive overwrites it.
        /// </summary>
        private readonly byte[] buffer = new byte[8192];
        /// <summary>
        /// Null until SetupComm is called; until then SendCommand fails, so Login gives NO_RESPONSE
        /// and every other command fails.
        /// </summary>
        private IComm comm;

        /// <summary>
        /// name only tells configurators apart; DeviceGX gives none.
        /// </summary>
        public GXConfigurator(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// The configuration of the last successful ReadDeviceSetting; null before it.
        /// </summary>
        public GXUnit Unit { get; private set; }

        public void SetupComm(IComm comm)
        {
            this.comm = comm;
        }

        public LoginErrorCode Login(string userName, string userId, string password)
        {
            string reply;
            if (SendCommand(string.Format("CLogin,{0},{1},{2}", userName, userId, password), out reply) == false)
            {
                return LoginErrorCode.NO_RESPONSE;
            }
            // Any whole reply other than E0, such as E1, counts as a refusal rather than a comm
            // failure.
            return reply == "E0" ? LoginErrorCode.SUCCESS : LoginErrorCode.LOGIN_FAILED;
        }

        public void Logout()
        {
            Execute("CLogout");
        }

        public bool StartMath()
        {
            return Execute("OMath,0");
        }

        public bool StopMath()
        {
            return Execute("OMath,1");
        }

        public bool ResetMath()
        {
            return Execute("OMath,2");
        }

        public bool StartRecord()
        {
            return Execute("ORec,0");
        }

        public bool StopRecord()
        {
            return Execute("ORec,1");
        }

        /// <summary>
        /// running is set from the REC line of the status; false when no such line comes.
        /// </summary>
        public bool IsRecordRunning(ref bool running)
        {
            string[] lines;
            if (ReadLines("FStatEx,0", out lines) == GXCommError.OK)
            {
                foreach (string line in lines)
                {
                    if (line.StartsWith("REC,"))
                    {
                        // Any value other than "0" counts as running, so "REC,1" gives true.
                        running = line.Substring(4) != "0";
                        return true;
                    }
                }
            }
            // Also reached on a comm or command error, in which case running keeps whatever value
            // the caller passed in.
            return false;
        }

        /// <summary>
        /// Reads the system configuration and the monitor groups into a new Unit. target null
        /// reads everything, which is all this reads.
        /// </summary>
        public GXCommError ReadDeviceSetting(string target)
        {
            string[] sysLines;
            string[] groupLines;
            // When the system configuration read fails, the monitor group read is skipped and that
            // error is returned.
            GXCommError result = ReadLines("FSysConf", out sysLines);
            if (result == GXCommError.OK)
            {
                result = ReadLines("FMonGroup", out groupLines);
                if (result == GXCommError.OK)
                {
                    GXUnit unit = new GXUnit();
                    if (ParseSystemConfig(sysLines, unit) && ParseMonitorGroups(groupLines, unit))
                    {
                        // On any error the previous Unit stays in place, so a failed read never
                        // leaves a half-filled configuration visible.
                        Unit = unit;
                    }
                    else
                    {
                        result = GXCommError.PARSE_ERROR;
                    }
                }
            }
            return result;
        }

        private static bool ParseSystemConfig(string[] lines, GXUnit unit)
        {
            foreach (string line in lines)
            {
                string[] items = line.Split(',');
                // A SERIAL line with a different field count is ignored, as are lines with unknown
                // keys.
                if (items[0] == "SERIAL" && items.Length == 2)
                {
                    unit.SerialNo = items[1];
                }
                else if (items[0] == "CH")
                {
                    ChannelInfo ch = new ChannelInfo();
                    // For example, "CH,1,3,2" gives channel 1, type 3 and decimal point 2. A
                    // single malformed CH line fails the whole parse.
                    if (items.Length != 4
                        || !int.TryParse(items[1], out ch.no)
                        || !int.TryParse(items[2], out ch.type)
                        || !int.TryParse(items[3], out ch.decimalPoint))
                    {
                        return false;
                    }
                    unit.Channels.Add(ch);
                }
            }
            return true;
        }

        private static bool ParseMonitorGroups(string[] lines, GXUnit unit)
        {
            foreach (string line in lines)
            {
                string[] items = line.Split(',');
                if (items[0] != "GROUP")
                {
                    continue;
                }

                GXMonitorGroup group = new GXMonitorGroup();
                int groupNo;
                double monitorInterval;
                // A GROUP line holds number, monitor interval, record interval, data length and a
                // colon-separated channel list, as in "GROUP,1,0.5,1,60,1:2:3". The invariant
                // culture makes "0.5" parse the same under any locale.
                if (items.Length != 6
                    || !int.TryParse(items[1], out groupNo)
                    || !double.TryParse(items[2], NumberStyles.Float, CultureInfo.InvariantCulture, out monitorInterval)
                    || !double.TryParse(items[3], NumberStyles.Float, CultureInfo.InvariantCulture, out group.RecordingSetting.recordInterval)
                    || !int.TryParse(items[4], out group.RecordingSetting.dataLength))
                {
                    return false;
                }
                group.MonitorGroupNo = groupNo;
                group.MonitorInterval = monitorInterval;
                // RemoveEmptyEntries lets an empty list ("GROUP,2,1,1,60,") give a group with no
                // channels. It also lets "1::2" give channels 1 and 2 instead of failing.
                foreach (string chNo in items[5].Split(':', StringSplitOptions.RemoveEmptyEntries))
                {
                    int no;
                    if (!int.TryParse(chNo, out no))
                    {
                        return false;
                    }
                    group.ChannelNos.Add(no);
                }
                unit.MonitorGroups.Add(group);
            }
            return true;
        }

        private bool Execute(string command)
        {
            string reply;
            // True only when the command was sent, a whole reply came back, and that reply is
            // exactly E0.
            return SendCommand(command, out reply) && reply == "E0";
        }

        /// <summary>
        /// Sends a command that answers with ASCII output and gives its data lines.
        /// </summary>
        private GXCommError ReadLines(string command, out string[] lines)
        {
            // Set first so the out value is an empty array, never null, on every error path.
            lines = new string[0];
            string reply;
            if (SendCommand(command, out reply) == false)
            {
                return GXCommError.COMM_ERROR;
            }
            // A single-line reply such as E1 means the recorder refused the command.
            if (reply.StartsWith("EA\r\n") == false)
            {
                return GXCommError.COMMAND_ERROR;
            }

            // SendCommand has already removed the last CR LF, so the reply ends in "EN". For
            // example, "EA\r\nCH,1,3,2\r\nEN" splits into EA, the CH line and EN, and the copy
            // keeps only the middle line.
            string[] all = reply.Split("\r\n");
            lines = new string[all.Length - 2];
            Array.Copy(all, 1, lines, 0, lines.Length);
            return GXCommError.OK;
        }

        /// <summary>
        /// Sends one command line and receives its whole reply: one line, or an ASCII output up to
        /// its EN line. The reply is given without its last CR LF.
        /// </summary>
        private bool SendCommand(string command, out string reply)
        {
            reply = "";
            if (comm == null)
            {
                return false;
            }

            byte[] cmdBytes = Encoding.ASCII.GetBytes(command + "\r\n");
            if (comm.Send(cmdBytes, cmdBytes.Length) == false)
            {
                return false;
            }

            int length = 0;
            // Each successful receive appends one chunk. The loop ends with false as soon as a
            // receive fails or times out, even if part of a reply has arrived.
            while (comm.Receive(buffer, ref length))
            {
                reply += Encoding.ASCII.GetString(buffer, 0, length);
                // A reply is whole once it ends in CR LF. A plain reply like "E0\r\n" completes at
                // once, while one starting with an EA line must also end with the "EN" line.
                if (reply.EndsWith("\r\n") && (reply.StartsWith("EA\r\n") == false || reply.EndsWith("\r\nEN\r\n")))
                {
                    // Removing the last CR LF lets a one-line reply compare equal to "E0".
                    reply = reply.Substring(0, reply.Length - 2);
                    return true;
                }
                length = 0;
            }
            return false;
        }
    }
}
