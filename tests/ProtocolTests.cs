/*
 * Tests the protocol layers one by one: Client calls over a pdp loopback or an ftusb cable against
 * a PduSimulator, a hand-built Core over Link and PDPStream, PDPStream's segment counting reached
 * by reflection, and Link framing over PipeStream, an in-memory pair of cable ends. Most tests
 * open through OpenOverFtusb, write values with Set calls, read them back with Get calls and
 * close. Failure tests check which exception each case maps to: DrasaTecException for error
 * replies, ConnectionException for calls on a closed client, ArgumentException for bad connection
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DrasaTec.PDU_1;
using Xunit;

namespace Tests
{
    public class ProtocolTests
    {
        private static Client OpenOverFtusb(out PduSimulator.PduSimulator pdu)
        {
            string serial = StandIns.Cable(out string far);
            pdu = StandIns.StartPdu("Stream=ftusb;SerialNumber=" + far);
            var client = new Client();
            client.Open("Stream=ftusb;SerialNumber=" + serial);
            return client;
        }

        [Fact]
        public void Connect_OverPdpOnLoopback()
        {
            // Both ends use the same pdp string: the simulator accepts on the loopback port and
            // the client connects to it.
            string cs = "Stream=pdp;Host=127.0.0.1;Port=" + StandIns.NextPort();
            StandIns.StartPdu(cs);
            var client = new Client();
            VersionInfo remote = client.Open(cs);
            Assert.Equal(2, remote.CoreVersion);
            Assert.Equal("PDU", remote.ProtocolName);
            Assert.True(client.IsOpen());
            Assert.True(client.Poll().Ready);
            client.Close();

            // A core opened again after its close waits for the new version info.
            cs = "Stream=pdp;Host=127.0.0.1;Port=" + StandIns.NextPort();
            // One Core is reused for both rounds; each round starts a new simulator on the same
            // port, and waiting for its Closed event makes sure the previous session ended before
            // the next Open.
            var core = new Core(new Link(new PDPStream(new ConnectionParameters(cs), null), null));
            for (int i = 0; i < 2; i++)
            {
                var closed = new ManualResetEvent(false);
                StandIns.StartPdu(cs).Closed += (s, e) => closed.Set();
                Assert.Equal("PDU", core.Open().ProtocolName);
                core.Close();
                Assert.True(closed.WaitOne(5000));
            }
        }

        [Fact]
        public void Connect_OverFtusb_IdentityRoundTrips()
        {
            var client = OpenOverFtusb(out _);
            client.SetPartNumber("PDU-6-REV-B");
            client.SetSerialNumber("123456789012");
            Assert.Equal("PDU-6-REV-B", client.GetPartNumber());
            Assert.Equal("123456789012", client.GetSerialNumber());
            // Part numbers of 11 characters pass but 16 are refused, and serials of 12 pass but 13
            // are refused; the refused set must leave the stored serial unchanged, as the next
            // check shows.
            Assert.Throws<Exception>(() => client.SetPartNumber("1234567890123456"));
            Assert.Throws<Exception>(() => client.SetSerialNumber("1234567890123"));
            Assert.Equal("123456789012", client.GetSerialNumber());
            client.Close();
        }

        [Fact]
        public void Parameters_RoundTripAndAllSetsEvery()
        {
            var client = OpenOverFtusb(out _);
            client.SetCommonParameter(CommonParam.PortCheckTimeout_ms, 1500);
            Assert.Equal(1500, client.GetCommonParameter(CommonParam.PortCheckTimeout_ms));
            // Setting AllPsus first and then one supply shows the single write changes only that
            // supply.
            client.SetPsuParameter(Psu.AllPsus, PsuParam.Target_mV, 24000);
            client.SetPsuParameter(Psu.Psu2, PsuParam.Target_mV, 12000);
            Assert.Equal(24000, client.GetPsuParameter(Psu.Psu1, PsuParam.Target_mV));
            Assert.Equal(12000, client.GetPsuParameter(Psu.Psu2, PsuParam.Target_mV));
            client.SetPortParameter(Port.AllPorts, PortParam.TargetCurrent_mA, 400);
            client.SetPortParameter(Port.Port6, PortParam.TargetCurrent_mA, 650);
            Assert.Equal(400, client.GetPortParameter(Port.Port1, PortParam.TargetCurrent_mA));
            Assert.Equal(650, client.GetPortParameter(Port.Port6, PortParam.TargetCurrent_mA));
            client.Close();
        }

        [Fact]
        public void Status_ReportsTheStoredState()
        {
            var client = OpenOverFtusb(out _);
            client.SetPsuParameter(Psu.Psu1, PsuParam.Target_mV, 24000);
            client.SetPortParameter(Port.Port2, PortParam.TargetCurrent_mA, 300);
            client.SetPwmDuty(Psu.Psu2, 77);
            short[] adc = client.GetADCData();
            // Sixteen ADC readings indexed by ADCValues; the test expects the supply voltage and
            // port current entries to echo the targets set above.
            Assert.Equal(16, adc.Length);
            Assert.Equal(24000, adc[(int)ADCValues.Psu1Volt]);
            Assert.Equal(300, adc[(int)ADCValues.Port2Cur]);
            Assert.Equal(new ushort[] { 0, 77 }, client.GetPWMData());
            Assert.Equal(PsuStates.Enabled, client.GetPsuState(Psu.Psu1));
            Assert.Equal(PortStates.TargetNormal, client.GetPortState(Port.Port2));
            Assert.Equal(PsuStates.Enabled, client.GetPsuFault().state);
            Assert.Equal(0, client.GetPortFault().faultTime.Seconds);
            Assert.Equal(0, client.GetPDUOnTime().Days);
            Assert.Equal(0, client.GetFanOnTime().Days);
            Assert.Equal(0, client.GetConfigVersion());
            client.Close();
        }

        [Fact]
        public void Control_ModePwmAndReset()
        {
            var client = OpenOverFtusb(out _);
            client.SetOperatingMode(Modes.Learning);
            Assert.Equal(Modes.Learning, client.GetOperatingMode());
            client.SetPwmClosedLoop(Psu.Psu1, false);
            Assert.False(client.GetPwmClosedLoop(Psu.Psu1));
            // Closed-loop mode is per supply: turning it off for Psu1 leaves Psu2 closed-loop.
            Assert.True(client.GetPwmClosedLoop(Psu.Psu2));
            // 512 exceeds a byte, so the round trip checks that the duty is not cut to 8 bits.
            client.SetPwmDuty(Psu.Psu1, 512);
            Assert.Equal(512, client.GetPwmDuty(Psu.Psu1));
            client.IssueReset();
            client.Close();
        }

        [Fact]
        public void AdcSettings_RoundTrip()
        {
            var client = OpenOverFtusb(out _);
            client.SetAdcScaleFactor(AdcType.temp, new AdcScaling { offset = -12, multiplier = 400, bitShift = 3 });
            AdcScaling scaling = client.GetAdcScaleFactor(AdcType.temp);
            Assert.Equal(-12, scaling.offset);
            Assert.Equal(400, scaling.multiplier);
            client.SetAdcSpeedSetting(new AdcSpeedSetting { samc = 4, adcs = 5 });
            Assert.Equal(5, client.GetAdcSpeedSetting().adcs);
            client.SetAdcAveraging(8);
            Assert.Equal(8, client.GetAdcAveraging());
            // 8 × (4 + 5 + 1) = 80, the same form as the ADC time check in PDUCoreTests.
            Assert.Equal(8 * 10, client.GetAdcTimeTaken());
            client.Close();
        }

        [Fact]
        public void Firmware_DownloadAndConfigWrite()
        {
            var client = OpenOverFtusb(out var pdu);
            byte[] image = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            client.DownloadStart(new StartData { DataLength = 300 });
            foreach (int offset in new[] { 0, 240 })
            {
                // Offsets 0 and 240 give blocks of 240 and Math.Min(240, 60) = 60 bytes, together
                // 300.
                var block = new FileData { DataLength = (uint)Math.Min(240, 300 - offset) };
                Array.Copy(image, offset, block.Data, 0, block.DataLength);
                client.Download(block);
            }
            client.DownloadEnd(new EndData());
            Assert.Equal(image, pdu.Firmware);
            client.WriteConfigData();
            // Each configuration write raises the version by one, so two writes read back as 2.
            client.WriteConfigData();
            Assert.Equal(2, client.GetConfigVersion());
            client.Close();
        }

        [Fact]
        public void Errors_DeviceErrorReplyRaisesItsType()
        {
            var client = OpenOverFtusb(out _);
            // Reading a parameter of AllPorts brings an error reply from the device, which arrives
            // as InvalidArgument.
            var e = Assert.Throws<DrasaTecException>(() => client.GetPortParameter(Port.AllPorts, PortParam.TargetCurrent_mA));
            Assert.Equal(DrasaTecException.ExceptionType.InvalidArgument, e.Type);
            // A block sent without DownloadStart is out of order and comes back as
            // InvalidOperation.
            e = Assert.Throws<DrasaTecException>(() => client.Download(new FileData()));
            Assert.Equal(DrasaTecException.ExceptionType.InvalidOperation, e.Type);
            Assert.Equal(0, client.GetConfigVersion());
            client.Close();
        }

        [Fact]
        public void Close_RaisesClosedAndLaterCallsFail()
        {
            var client = OpenOverFtusb(out _);
            var closed = new ManualResetEvent(false);
            client.Closed += (s, e) => closed.Set();
            client.Close();
            Assert.True(closed.WaitOne(5000));
            Assert.False(client.IsOpen());
            // After Close, calls fail with ConnectionException, and so do calls on a client that
            // was never opened.
            Assert.Throws<ConnectionException>(() => client.Poll());
            Assert.Throws<ConnectionException>(() => new Client().GetPartNumber());
        }

        /// <summary>
        /// Each string is refused when parsed: an unknown stream, no stream, ftusb without a serial
        /// number, a port that is not a number, and a Debug value of maybe.
        /// </summary>
        [Theory]
        [InlineData("Stream=carrier-pigeon")]
        [InlineData("Port=60001")]
        [InlineData("Stream=ftusb")]
        [InlineData("Stream=pdp;Host=127.0.0.1;Port=sixty")]
        [InlineData("Stream=ftusb;SerialNumber=X;Debug=maybe")]
        public void Open_RejectsBadConnectionStrings(string connectionString)
        {
            Assert.Throws<ArgumentException>(() => new Client().Open(connectionString));
        }

        /// <summary>
        /// Three fields instead of four, and words where the core version or the third field needs
        /// a number, all fail to parse; a well-formed string round-trips through ToString
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("2;PDU;1")]
        [InlineData("two;PDU;1;1.0")]
        [InlineData("2;PDU;one;1.0")]
        public void VersionInfo_MalformedTextFails(string text)
        {
            Assert.ThrowsAny<Exception>(() => new VersionInfo(text));
            Assert.Equal("2;PDU;1;1.0.0.0", new VersionInfo("2;PDU;1;1.0.0.0").ToString());
        }

        [Fact]
        public void PdpStream_WrapOf65535To0IsNoGap()
        {
            var text = new System.IO.MemoryStream();
            var stream = new PDPStream(new ConnectionParameters("Stream=pdp"), new Mirotix.Platform.Logger(new System.IO.StreamWriter(text), true));
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // Reflection puts the private receive counter at its top value 65535 so the next check
            // crosses the wrap.
            typeof(PDPStream).GetField("m_rxSegNumber", flags).SetValue(stream, (ushort)65535);
            var next = typeof(PDPStream).GetMethod("NextSegNumber", flags);
            // 0 follows 65535 once the counter wraps, so it is accepted without a Missing entry in
            // the log.
            Assert.True((bool)next.Invoke(stream, new object[] { (ushort)0 }));
            Assert.DoesNotContain("Missing", System.Text.Encoding.UTF8.GetString(text.ToArray()));
            // 2 follows neither 65535 nor 0, so the gap is logged while the call still returns
            // true.
            Assert.True((bool)next.Invoke(stream, new object[] { (ushort)2 }));
            Assert.Contains("Missing packet(s)", System.Text.Encoding.UTF8.GetString(text.ToArray()));
        }

        /// <summary>
        /// An in-memory cable end that can put a stray SYNCH byte before every frame it sends.
        /// </summary>
        private class PipeStream : Stream
        {
            /// <summary>
            /// Bytes waiting to be read, guarded by locking the queue itself in both Read and
            /// Deliver.
            /// </summary>
            private readonly Queue<byte> m_rx = new Queue<byte>();
            private bool m_open;
            public PipeStream Peer;
            public bool StraySynch;

            public override void Accept() { m_open = true; }
            public override void Open() { m_open = true; }
            public override bool IsOpen() { return m_open; }
            public override void Close() { m_open = false; }

            /// <summary>
            /// Returns at most count bytes from what is queued, and 0 at once when nothing is,
            /// without waiting.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                lock (m_rx)
                {
                    int n = 0;
                    while (n < count && m_rx.Count > 0)
                        buffer[offset + n++] = m_rx.Dequeue();
                    return n;
                }
            }

            /// <summary>
            /// With StraySynch on, every write longer than one byte is preceded by a lone 0x7E, the
            /// SYNCH byte of the summary; single-byte writes go through untouched.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                if (StraySynch && count > 1)
                    Peer.Deliver(new byte[] { 0x7E }, 0, 1);
                Peer.Deliver(buffer, offset, count);
            }

            /// <summary>
            /// The event is raised after the lock is left, so the whole write is queued before any
            /// handler reads.
            /// </summary>
            private void Deliver(byte[] buffer, int offset, int count)
            {
                lock (m_rx)
                {
                    for (int i = 0; i < count; i++)
                        m_rx.Enqueue(buffer[offset + i]);
                }
                OnDataReceived(EventArgs.Empty);
            }
        }

        [Fact]
        public void Link_ResynchsOnAStraySynchBeforeAFrame()
        {
            var a = new PipeStream { StraySynch = true };
            var b = new PipeStream { Peer = a, StraySynch = true };
            a.Peer = b;
            var sender = new Link(a, null);
            var receiver = new Link(b, null);
            var received = new List<byte[]>();
            var arrived = new AutoResetEvent(false);
            receiver.MessageReceived += m => { received.Add(m); arrived.Set(); };
            // Accept runs on its own thread and is joined after Open, so the test expects it to
            // finish once the sender opens; the sleep lets it start first.
            var accepting = new Thread(receiver.Accept);
            accepting.Start();
            Thread.Sleep(100);
            sender.Open();
            Assert.True(accepting.Join(5000));
            sender.SendMessage(new byte[] { 0x1A, 1, 2, 3 });
            Assert.True(arrived.WaitOne(5000));
            // The message must arrive exactly as sent, without the stray byte that came before its
            // frame.
            Assert.Equal(new byte[] { 0x1A, 1, 2, 3 }, received[0]);
            sender.Close();
        }
    }
}
