/*
 * Drives PDUManager against a PduSimulator reached over a cable that StandIns.Cable lists in the
 * FTD2XX_DEVICES environment variable. Most tests go through Connect, which starts the simulator
 * on the far serial and opens the manager on the near one. They then set values through the
 * manager, read them back and disconnect. Several expectations depend on how the simulator
 * answers, such as readings that echo targets just set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DrasaTec.PDU_1;
using Gardezo.PDUCore;
using Xunit;

namespace Tests
{
    public class PDUCoreTests
    {
        private static PDUManager Connect(out PduSimulator.PduSimulator pdu, out string version)
        {
            string serial = StandIns.Cable(out string far);
            pdu = StandIns.StartPdu("Stream=ftusb;SerialNumber=" + far);
            var manager = new PDUManager();
            string opened = null;
            // Subscribed before Connect because version is read as soon as Connect returns; if
            // Opened had not fired by then, version would stay null and the version check in the
            // open test would fail.
            manager.Opened += (s, v) => opened = v;
            manager.Connect(serial);
            version = opened;
            return manager;
        }

        [Fact]
        public void DeviceScan_ReportsDevicesAndLaterChanges()
        {
            string serial = StandIns.Cable(out string far);
            var manager = new PDUManager();
            // A blocking collection lets the test wait, with a timeout, for device lists that
            // arrive after DeviceScan returns, such as the one the environment change below
            // brings.
            var usb = new System.Collections.Concurrent.BlockingCollection<List<string>>();
            List<string> com = null;
            manager.DeviceDetection += (s, devices) => usb.Add(devices);
            manager.COMDevicesChanged += (s, ports) => com = ports;
            manager.DeviceScan();
            Assert.Equal(new[] { serial, far }, usb.Take());
            Assert.NotNull(com);
            manager.DeviceScan();
            Assert.True(usb.TryTake(out List<string> again, 5000));
            Assert.Equal(new[] { serial, far }, again);

            // Replacing FTD2XX_DEVICES with a single entry in the serial=port:peer form should
            // make the next report hold only that serial, which shows the scan keeps watching
            // after it returns.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "LATE0001=" + StandIns.NextPort() + ":1");
            Assert.True(usb.TryTake(out List<string> later, 5000));
            Assert.Equal(new[] { "LATE0001" }, later);
        }

        [Fact]
        public void Connect_OpensWithRemoteVersionAndDisconnectCloses()
        {
            var manager = Connect(out _, out string version);
            Assert.Equal("2;PDU;1;1.0.0.0", version);
            Assert.True(manager.IsOpened);
            var closed = new ManualResetEvent(false);
            // Starts non-null so that Assert.Null below proves the Closed handler ran and passed a
            // null exception for a requested disconnect.
            Exception error = new Exception("not raised");
            manager.Closed += (s, message, e) => { error = e; closed.Set(); };
            manager.Disconnect();
            Assert.True(closed.WaitOne(5000));
            Assert.Null(error);
            Assert.False(manager.IsOpened);
            new PDUManager().Disconnect();
        }

        [Fact]
        public void Connect_UnknownDeviceThrows()
        {
            // Lays a cable so a device list exists, but none of its serials is NOSUCHPDU.
            StandIns.Cable(out _);
            Assert.ThrowsAny<Exception>(() => new PDUManager().Connect("NOSUCHPDU"));
        }

        [Fact]
        public void Status_ReadsTheDevice()
        {
            var manager = Connect(out _, out _);
            Assert.Equal("PDU-6", manager.Model);
            Assert.Equal("000000000001", manager.SerialNumber);
            Assert.True(manager.Info.Ready);
            Assert.Equal(6, manager.Info.PortAlarms.Length);
            // Setting a port's target current and a supply's duty first lets the readings below
            // check that the ADC and PWM values reflect them.
            manager.GetPort(Port.Port3).TargetCurrent_mA = 420;
            manager.GetPsu(Psu.Psu2).PwmDuty = 99;
            Assert.Equal(420, manager.GetADCValues()[(int)ADCValues.Port3Cur]);
            // One PWM value per supply in supply order; Psu1 keeps 0 since only Psu2 was set.
            Assert.Equal(new ushort[] { 0, 99 }, manager.GetPWMValues());
            Assert.Equal(PsuStates.Enabled, manager.GetPsu(Psu.Psu1).State);
            Assert.Equal(PortStates.TargetNormal, manager.GetPort(Port.Port3).State);
            Assert.Equal(PortStates.Enabled, manager.GetPort(Port.Port4).State);
            Assert.Equal(0, manager.GetConfigVersion());
            Assert.Equal(0, manager.FanOnTime.Hours);
            Assert.Equal(0, manager.PDUOnTime.Hours);
            Assert.Equal(PsuStates.Enabled, manager.LastPowerSupplyFault.state);
            Assert.Equal(PortStates.Startup, manager.LastPortFault.state);
            manager.Disconnect();
        }

        [Fact]
        public void Ports_CacheParametersAndReadValues()
        {
            var manager = Connect(out _, out _);
            PDUPort port = manager.GetPort(Port.Port2);
            port.NoLoadCurrent_mA = 25;
            Assert.Equal(25, port.NoLoadCurrent_mA);
            manager.SetAllPortsParameter(PortParam.ShutdownCurrent_mA, 900);
            Assert.Equal(900, manager.GetPort(Port.Port5).ShutdownCurrent_mA);
            manager.SetAllPortsParameter(PortParam.TargetCurrent_mA, 350);
            // The test expects a port's Current to match the target current just set for all
            // ports, 350 mA.
            Assert.Equal(350, manager.GetPort(Port.Port6).Current);
            Assert.Equal(0, manager.GetPort(Port.Port1).Voltage);
            Assert.False(port.Alarms.OverCurrent);
            manager.Disconnect();
        }

        [Fact]
        public void Supplies_ParametersPwmAndReadings()
        {
            var manager = Connect(out _, out _);
            PDUPowerSupply psu = manager.GetPsu(Psu.Psu1);
            psu.Target_mV = 24000;
            Assert.Equal(24000, psu.Target_mV);
            Assert.Equal(24000, psu.Voltage);
            manager.SetAllPsusParameter(PsuParam.FanOnTemp_0p1deg, 400);
            manager.SetAllPsusParameter(PsuParam.FanOffTemp_0p1deg, 300);
            Assert.Equal(400, manager.GetPsu(Psu.Psu2).FanOnTemp_0p1deg);
            // Expects 350, which lies halfway between the two thresholds set above: (400 + 300) /
            // 2.
            Assert.Equal(350, manager.GetPsu(Psu.Psu2).Temperature);
            // PwmMode and PwmClosedLoop are two views of one setting, so writing either changes
            // what the other reads.
            psu.PwmMode = PDUPowerSupply.PsuPwmMode.Open;
            Assert.False(psu.PwmClosedLoop);
            psu.PwmClosedLoop = true;
            Assert.Equal(PDUPowerSupply.PsuPwmMode.Closed, psu.PwmMode);
            Assert.False(psu.Alarms.overTemp);
            manager.Disconnect();
        }

        [Fact]
        public void CommonSettings_ModeAndAdc()
        {
            var manager = Connect(out _, out _);
            manager.MajorFaultRetry_min = 5;
            manager.PortCheckTimeout_ms = 250;
            manager.PortStartupDelay_ms = 100;
            manager.PsuCheckTimeout_ms = 750;
            var other = new PDUManager();
            Assert.Equal(5, manager.MajorFaultRetry_min);
            // RefreshFromPDU re-reads this parameter from the device, so the check covers the
            // value the device stored.
            manager.RefreshFromPDU(CommonParam.PsuCheckTimeout_ms);
            Assert.Equal(750, manager.PsuCheckTimeout_ms);
            manager.OperatingMode = Modes.Learning;
            Assert.Equal(Modes.Learning, manager.OperatingMode);
            Assert.Equal(0, manager.GetAdcScaleFactor(AdcType.portVoltage).multiplier);
            manager.AdcRegisterSetting = new AdcSpeedSetting { samc = 2, adcs = 3 };
            manager.AdcAveraging = 4;
            Assert.Equal(3, manager.AdcRegisterSetting.adcs);
            Assert.Equal(4, manager.AdcAveraging);
            // Matches averaging × (samc + adcs + 1): 4 × (2 + 3 + 1) = 24; the ADC settings test
            // in ProtocolTests fits the same form.
            Assert.Equal(4 * 6, manager.AdcTimeTaken);
            manager.SaveToEEPROM();
            Assert.Equal(1, manager.GetConfigVersion());
            manager.Disconnect();
        }

        [Fact]
        public void Download_SendsTheFileWithProgressTo100()
        {
            var manager = Connect(out var pdu, out _);
            string file = Path.GetTempFileName();
            // 1000 bytes of i × 7 cut to a byte, so the content varies and a misplaced block would
            // show.
            byte[] image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, image);
            var progress = new List<double>();
            manager.DownloadProgress += (s, p) => progress.Add(p);
            manager.Download(file);
            Assert.Equal(image, pdu.Firmware);
            Assert.Equal(0, progress.First());
            Assert.Equal(100, progress.Last());
            // Six reports fit 0 plus one after each of five 240-byte blocks (4 × 240 + 40 = 1000),
            // the block size ProtocolTests uses.
            Assert.Equal(6, progress.Count);
            manager.Disconnect();
        }
    }
}
