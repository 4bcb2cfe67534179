/*
 * Drives DeviceGX.ReadMonitorData against replies built in the test: ScriptedComm answers each
 * sent command from a lookup keyed by the trimmed command text, and any command not in the lookup
 * gets the FIFO data reply under test. Read first configures the device through UpdateConfig with
 * monitor key 1. It then swaps in a status reply carrying the chosen key and sets the chunk size
 * before reading, so each test changes only the start number, key, chunking or FIFO payload. Block
 * and FifoData build the binary data reply byte by byte, so tests can give counts and sizes that
 * disagree with the blocks that follow.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GXRecorderStub;
using MelviRix.Data.Core;
using MelviRix.Device;
using MelviRix.Device.GX;
using Xunit;

namespace MelviRix.Device.GX.Tests
{
    /// <summary>
    /// The error paths of a read, through replies scripted by the test and handed in with
    /// DeviceGX.SetupComm. The device has one group of three channels, monitored each second.
    /// </summary>
    public class DeviceGXReplyTests
    {
        /// <summary>
        /// Base time of every scripted block; the interval-spacing test adds seconds to it.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 12, 13, 10, 0, 0, 500);

        /// <summary>Answers each command at once, in chunks of at most ChunkSize bytes.</summary>
        private class ScriptedComm : IComm
        {
            /// <summary>
            /// Maps the trimmed command text to the whole reply for it; called once per Send.
            /// </summary>
            private readonly Func<string, byte[]> answer;
            /// <summary>
            /// The reply to the last command and how much of it Receive has handed out; each Send
            /// replaces both.
            /// </summary>
            private byte[] pending = new byte[0];
            private int pos;

            /// <summary>
            /// Caps each Receive. Read sets it only after configuration, so only the read's replies
            /// arrive in pieces; for example, 6 makes a reply come 6 bytes at a time.
            /// </summary>
            public int ChunkSize = int.MaxValue;

            public ScriptedComm(Func<string, byte[]> answer)
            {
                this.answer = answer;
            }

            public bool Send(byte[] data, int length)
            {
                // TrimEnd drops trailing whitespace such as a line ending, so the keys in Read can
                // be written without it.
                pending = answer(Encoding.ASCII.GetString(data, 0, length).TrimEnd());
                pos = 0;
                return true;
            }

            public bool Receive(byte[] buffer, ref int length)
            {
                return Receive(buffer, 0, buffer.Length, ref length);
            }

            public bool Receive(byte[] buffer, int offset, int size, ref int length)
            {
                // Hands out the smallest of the caller's room, the chunk cap and what is left;
                // once the reply is used up, length is 0 and Receive returns false.
                length = Math.Min(Math.Min(size, ChunkSize), pending.Length - pos);
                Array.Copy(pending, pos, buffer, offset, length);
                pos += length;
                return length > 0;
            }
        }

        private static byte[] Ascii(params string[] lines)
        {
            // Frames the lines as an ASCII reply: an EA line, each given line ended by CR LF, then
            // an EN line.
            return Encoding.ASCII.GetBytes("EA\r\n" + string.Join("", lines.Select(l => l + "\r\n")) + "EN\r\n");
        }

        /// <summary>One block; each channel is { status code, alarm level bytes (4 bits), value }.</summary>
        private static byte[] Block(DateTime time, params int[][] channels)
        {
            // A 16-byte header (six date and time bytes, a big-endian millisecond short, then
            // zeros) followed by 12 bytes per channel; three channels give 16 + 36 = 52, the size
            // the tests pass as valid.
            byte[] block = new byte[16 + 12 * channels.Length];
            // The year is stored as one byte counted from 2000.
            new byte[] { (byte)(time.Year - 2000), (byte)time.Month, (byte)time.Day, (byte)time.Hour, (byte)time.Minute, (byte)time.Second }.CopyTo(block, 0);
            BinaryPrimitives.WriteInt16BigEndian(block.AsSpan(6), (short)time.Millisecond);
            for (int i = 0; i < channels.Length; ++i)
            {
                // The status code goes at byte 1 of the channel's 12 bytes.
                block[16 + 12 * i + 1] = (byte)channels[i][0];
                for (int level = 0; level < 4; ++level)
                {
                    // Bit n of the alarm argument sets byte 4 + n to 0x40; for example, 0x03 marks
                    // alarm bytes 4 and 5.
                    block[16 + 12 * i + 4 + level] = (byte)((channels[i][1] >> level & 1) != 0 ? 0x40 : 0);
                }
                // The value is a big-endian int at bytes 8 to 11 of the channel.
                BinaryPrimitives.WriteInt32BigEndian(block.AsSpan(16 + 12 * i + 8), channels[i][2]);
            }
            return block;
        }

        /// <summary>The FIFO data reply: block count and size as given, then the blocks.</summary>
        private static byte[] FifoData(int blockNum, int blockSize, params byte[][] blocks)
        {
            // A 4-byte header of block count and block size, neither of which has to match the
            // blocks appended after it.
            byte[] body = new byte[4 + blocks.Sum(b => b.Length)];
            BinaryPrimitives.WriteUInt16BigEndian(body, (ushort)blockNum);
            BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(2), (ushort)blockSize);
            int pos = 4;
            foreach (byte[] block in blocks)
            {
                block.CopyTo(body, pos);
                pos += block.Length;
            }
            return RecorderServer.Binary(body);
        }

        /// <summary>
        /// A channel with status 0, no alarm levels and value 1.
        /// </summary>
        private static readonly int[] Normal = { 0, 0, 1 };

        /// <summary>Configures the device (its FIFO holds data numbers 1 to 9, monitor key 1), then reads the group from startNo with the given FIFO data reply, the monitor key monitorKey and replies in chunks of chunkSize bytes.</summary>
        private static bool Read(byte[] fifoData, out List<byte[]> datas, out ReadDataError error, long startNo = 1, int monitorKey = 1, int chunkSize = int.MaxValue)
        {
            // Range reply for FFifoCur: bytes 0 to 7 stay zero, then the first and last data
            // numbers 1 and 9 follow as big-endian longs.
            byte[] range = new byte[24];
            BinaryPrimitives.WriteInt64BigEndian(range.AsSpan(8), 1);
            BinaryPrimitives.WriteInt64BigEndian(range.AsSpan(16), 9);
            Dictionary<string, byte[]> replies = new Dictionary<string, byte[]>
            {
                { "FSysConf", Ascii("SERIAL,R1", "CH,1,1,0", "CH,2,1,0", "CH,3,1,0") },
                { "FMonGroup", Ascii("GROUP,1,1,1,60,1:2:3") },
                { "FStatEx,0", Ascii("REC,0", "MATH,0", "KEY,0:0:1:1") },
                { "FFifoCur,1,1", RecorderServer.Binary(range) },
            };
            DeviceGX device = new DeviceGX(new DevConnection());
            ScriptedComm comm = new ScriptedComm(cmd => replies.ContainsKey(cmd) ? replies[cmd] : fifoData);
            device.SetupComm(comm);
            bool changed;
            Assert.True(device.UpdateConfig(out changed));
            // Replaced after UpdateConfig, so the configuration keeps key 1 while the read sees
            // monitorKey.
            replies["FStatEx,0"] = Ascii("REC,0", "MATH,0", "KEY,0:0:" + monitorKey + ":1");
            comm.ChunkSize = chunkSize;

            long endNo = -1;
            DateTime firstDataTime;
            return device.ReadMonitorData(0, ref startNo, ref endNo, out datas, out firstDataTime, out error);
        }

        [Fact]
        public void ReadData_FailsWithAConfigChangeWhenTheStartLiesPastTheDeviceRange()
        {
            List<byte[]> datas;
            ReadDataError error;
            // Start 20 lies beyond the last data number 9, so the test supplies no FIFO data reply
            // (null) and expects the read to stop before asking for one.
            Assert.False(Read(null, out datas, out error, 20));
            Assert.Equal(ReadDataError.CONFIG_CHANGED, error);
        }

        [Fact]
        public void ReadData_FailsWithAConfigChangeWhenTheStatusReplyWithTheNewKeyArrivesInChunks()
        {
            List<byte[]> datas;
            ReadDataError error;
            // Key 2 differs from the configured key 1, and 6-byte chunks spread the status reply
            // over several Receive calls; the change must still be seen.
            Assert.False(Read(FifoData(1, 52, Block(Start, Normal, Normal, Normal)), out datas, out error, 1, 2, 6));
            Assert.Equal(ReadDataError.CONFIG_CHANGED, error);
        }

        [Fact]
        public void ReadData_FailsWhenTheBlockHoldsAnotherChannelCount()
        {
            List<byte[]> datas;
            ReadDataError error;
            // A two-channel block with its true size 16 + 24 = 40, against a group of three
            // channels.
            Assert.False(Read(FifoData(1, 40, Block(Start, Normal, Normal)), out datas, out error));
            Assert.Equal(ReadDataError.CH_NUM_DIFFER, error);
        }

        [Fact]
        public void ReadData_FailsWhenABlockBreaksTheIntervalSpacing()
        {
            List<byte[]> datas;
            ReadDataError error;
            // The group interval is 1 s, but the second block is 2 s after the first.
            Assert.False(Read(FifoData(2, 52, Block(Start, Normal, Normal, Normal), Block(Start.AddSeconds(2), Normal, Normal, Normal)), out datas, out error));
            Assert.Equal(ReadDataError.TIME_CHANGED, error);
        }

        [Fact]
        public void ReadData_FailsWhenBlockSizeOrCountLiesPastTheReply()
        {
            byte[] block = Block(Start, Normal, Normal, Normal);
            List<byte[]> datas;
            ReadDataError error;
            // Count 2 with only one 52-byte block present.
            Assert.False(Read(FifoData(2, 52, block), out datas, out error));
            Assert.Equal(ReadDataError.FAIL_PARSE_DATA, error);
            // A block size of 8, smaller than the 16-byte header alone.
            Assert.False(Read(FifoData(1, 8, block), out datas, out error));
            Assert.Equal(ReadDataError.FAIL_PARSE_DATA, error);
        }

        [Fact]
        public void ReadData_StatusWordTakesTheCorrectionBitFirstUnknownAsNormalAndAlarmLevelsAsBits()
        {
            List<byte[]> datas;
            ReadDataError error;
            // The expected results are: 0x23 becomes PRECORRECT_FAILURE, 0x09 becomes NORMAL, and
            // 0x03 becomes MINUS_OVER_RANGE with alarm bits 0x03 carried into the low byte.
            Assert.True(Read(FifoData(1, 52, Block(Start, new[] { 0x23, 0, 7 }, new[] { 0x09, 0, 8 }, new[] { 0x03, 0x03, 9 })), out datas, out error));
            byte[] record = Assert.Single(datas);
            // Each channel in the record is a 2-byte status word (status in the high byte, alarm
            // bits in the low) followed by a 4-byte value, so the channels start at 0, 6 and 12.
            Assert.Equal((ushort)((int)DataStatus.PRECORRECT_FAILURE << 8), BitConverter.ToUInt16(record, 0));
            Assert.Equal((ushort)((int)DataStatus.NORMAL << 8), BitConverter.ToUInt16(record, 6));
            Assert.Equal((ushort)(((int)DataStatus.MINUS_OVER_RANGE << 8) | 0x03), BitConverter.ToUInt16(record, 12));
            Assert.Equal(9, BitConverter.ToInt32(record, 14));
        }
    }
}
