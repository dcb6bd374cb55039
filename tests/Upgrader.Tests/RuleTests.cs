/*
 * Checks the link and upload rules against the library's shared receive state and a fake link
 * whose Transmit only records the frame. Frames come from that fake link, are fed byte by byte
 * into the static receive buffer, and are checked against what the registered receive handler
 * collects. The upload tests build a firmware file in a fresh temporary directory, start a
 * BootFormat on the fake link, and answer each recorded command to drive it. The receive buffer,
 * its length and the collected list are static and shared by all tests, so each test resets them
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ralvorix.IO;
using Ralvorix.RBF;
using Xunit;

namespace Upgrader.Tests
{
    /// <summary>
    /// The rules the jobs rest on: CRC framing and resynchronisation of received bytes, closing a
    /// link, and the upload's error paths.
    /// </summary>
    [Collection("Library")]
    public class RuleTests
    {
        /// <summary>A link that keeps what is sent instead of sending it.</summary>
        class Sent : Connection
        {
            /// <summary>
            /// The most recent frame passed to Transmit, cut to the length in its first byte, or
            /// null if nothing was sent.
            /// </summary>
            public byte[] Last;
            public override void Open() { }
            public override void SetBaudrate(UInt32 iBaudRate) { }
            public override void Close() { }
            public override void Dispose() { }
            public override void Receiver() { }
            /// <summary>
            /// The first byte holds the frame length, so bytes beyond it in a larger buffer are
            /// dropped.
            /// </summary>
            public override void Transmit(byte[] b) { Last = b.Take(b[0]).ToArray(); }
        }

        /// <summary>
        /// Every frame the receive handler accepts, trimmed to its length byte; shared by all
        /// tests.
        /// </summary>
        static readonly List<byte[]> Received = new List<byte[]>();

        static RuleTests()
        {
            // The CRC table must exist before any frame is built or checked.
            Connection.calctable();
            new Sent().AddRxHandler(o => Received.Add(o.Buf.Take(o.Buf[0]).ToArray()));
        }

        /// <summary>A frame with length and CRC as Connection.Transmit makes them.</summary>
        static byte[] Frame(byte id, params byte[] payload)
        {
            Order o = OrderPool.NewOrder(id, 3);
            foreach (byte b in payload) o.AddByte(b);
            Sent s = new Sent();
            // The framing done on the way to the byte-array override leaves the finished frame,
            // with length and CRC, in s.Last.
            s.Transmit(o);
            return s.Last;
        }

        static void Receive(IEnumerable<byte> bytes)
        {
            // Appends at the current fill level, so bytes left over from an earlier call are kept
            // in front.
            foreach (byte b in bytes) Connection.RxBuf[Connection.RxLen++] = b;
            Connection.NewBytesReceived();
        }

        [Fact]
        public void FramesPassOnlyWholeWithTheirCrcAndAfterResynchronisation()
        {
            // Clears leftovers from other tests so parsing starts on an empty buffer.
            Connection.RxLen = 0;
            Received.Clear();
            byte[] boot = Frame(0xE5, 1, 2, 3, 4, 0, 20, 2, 0xA0, 0, 0, 2, 0xA0, 0, 1);
            byte[] bad = (byte[])boot.Clone();
            // Flipping one bit inside the frame keeps its length but makes the CRC check fail.
            bad[6] ^= 0x40;

            // Five bytes are less than a whole frame, so nothing may be handed on yet.
            Receive(boot.Take(5));
            Assert.Empty(Received);
            Receive(boot.Skip(5));
            Assert.Equal(new[] { boot }, Received);

            Received.Clear();
            // Leading junk and a frame with a bad CRC must be skipped until the intact frame is
            // found.
            Receive(new byte[] { 0x55, 0xE5, 0x07 }.Concat(bad).Concat(boot));
            Assert.Equal(new[] { boot }, Received);
            // Everything was consumed, including the discarded bytes.
            Assert.Equal(0, Connection.RxLen);
        }

        /// <summary>A link closed, opened and closed again stops its receiver (the stand-ins' default devices).</summary>
        [Theory]
        [InlineData("USB0")]
        [InlineData("HID0")]
        public void LinkClosesAgainAfterReopening(string port)
        {
            Connection con = port == "USB0" ? (Connection)new UsbConnection(port) : new HidConnection(port, "1002");
            // The private receiver thread field, read after closing to see that the thread was
            // released.
            FieldInfo receiver = con.GetType().GetField("receiveThread", BindingFlags.NonPublic | BindingFlags.Instance);
            con.Open();
            con.Close();
            con.Open();
            con.Close();
            Assert.Null(receiver.GetValue(con));
        }

        static string Firmware(bool userSettings = false)
        {
            // A unique directory per call keeps the runs' firmware files apart.
            string dir = Path.Combine(Path.GetTempPath(), "ralvorix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string rom = FirmwareFiles.WriteRom(dir, "overloader", 0xa002, 1, 1);
            // Adds an EEPROM settings file with one byte, so the upload also has settings to send.
            if (userSettings) FirmwareFiles.WriteEes(rom, new Dictionary<int, byte> { { 0x10, 0xFF } });
            return FirmwareFiles.Build(rom);
        }

        [Fact]
        public void EachAnswerGoesBackToTheOrderPoolOnce()
        {
            List<string> info = new List<string>();
            BootFormat bf = new BootFormat(null, f => { }, info.Add);
            bf.Set_RbfName(Firmware(true));
            Sent con = new Sent();
            bf.StartBootAction(con, 3, 0);
            // Answers every sent command until the info callback has reported twice.
            while (info.Count < 2)
            {
                // An answer carries the sent command id with the high bit set.
                byte id = (byte)(con.Last[2] | 0x80);
                // the READ_EEP answer: address and count as asked, then the bytes
                byte[] answer = id == (BootFormat.READ_EEP | 0x80) ? Frame(id, con.Last[3], con.Last[4], 1, 0, 0x21) : Frame(id);
                bf.HandleBootAck(OrderPool.NewOrder(answer));
                // Checked after each answer, so the message names the command whose answer
                // returned an order twice.
                Assert.False(AppDriver.PoolHoldsAnOrderTwice(), "after the answer to order " + (id & 0x7F));
            }
            Assert.Equal("BootLoading successful Finished", info.Last());
        }

        [Fact]
        public void UnknownAnswerStopsTheUpload()
        {
            List<string> info = new List<string>();
            int stopped = 0;
            BootFormat bf = new BootFormat(null, f => stopped++, info.Add);
            bf.Set_RbfName(Firmware());
            Sent con = new Sent();
            bf.StartBootAction(con, 3, 0);
            // Starting at marker 0, the first command sent is an EEPROM write.
            Assert.Equal(BootFormat.WRITE_EEP, con.Last[2]);

            // acknowledge up to the second page, behind continue marker 1
            int pages = 0;
            while (pages < 2)
            {
                bf.HandleBootAck(OrderPool.NewOrder(Frame((byte)(con.Last[2] | 0x80))));
                // Counts each flash page command as it is sent, so the loop ends right after the
                // second one.
                if (con.Last[2] == BootFormat.SETFLASHPAGE) pages++;
            }
            // Sends an answer id that matches no command, which must stop the upload once and
            // report where it stopped.
            bf.HandleBootAck(OrderPool.NewOrder(Frame(0x80 | 0x50)));
            Assert.Equal(1, stopped);
            Assert.Equal(1, bf.ContMarker);
            Assert.Equal("BootLoading Aborted at ContMarker 1", info.Last());
        }

        [Fact]
        public void ContinueMarkerMissingFromTheFileStopsWithoutSending()
        {
            List<string> info = new List<string>();
            int stopped = 0;
            BootFormat bf = new BootFormat(null, f => stopped++, info.Add);
            bf.Set_RbfName(Firmware());
            Sent con = new Sent();
            bf.StartBootAction(con, 3, 99);
            // Null shows that no frame was transmitted before the upload stopped.
            Assert.Null(con.Last);
            Assert.Equal(1, stopped);
            Assert.Contains("WARNING! ContMarker 99 was not found!", info);
        }
    }
}
