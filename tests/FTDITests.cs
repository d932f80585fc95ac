/*
 * Drives FTDIUtil, FTUSB and FTDIConfigForm against cables from StandIns. Results are checked
 * through the device list and through EEPROM read back with the FTD2XX_NET FTDI class. Most tests
 * take a fresh cable from StandIns.Cable and find it again by the serial it returns; the transfer
 * test also opens the far end given through its out argument. ABSENT is never attached, so calls
 * on it show how a missing device is handled. The device-list test sets FTD2XX_DEVICES for the
 * whole process, and the other tests check the list only with Contains.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FTD2XX_NET;
using Gardezo.FTDISharp;
using Xunit;

namespace Tests
{
    public class FTDITests
    {
        private static readonly string SampleConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FT232R.xml");

        /// <summary>
        /// Opens the device by serial, failing the test unless the open returns FT_OK, and reads
        /// its FT232R EEPROM into a new structure. Tests use it to confirm that a write reached the
        /// EEPROM and not only the device list.
        /// </summary>
        private static FTDI.FT232R_EEPROM_STRUCTURE ReadEeprom(string serial)
        {
            var dev = new FTDI();
            Assert.Equal(FTDI.FT_STATUS.FT_OK, dev.OpenBySerialNumber(serial));
            var data = new FTDI.FT232R_EEPROM_STRUCTURE();
            dev.ReadFT232REEPROM(data);
            dev.Close();
            return data;
        }

        [Fact]
        public void DeviceList_AllOrFilteredById()
        {
            int port = StandIns.NextPort();
            // For a port of 5000 the variable holds "A5000=5000:1;B5000=5001:1", and the exact
            // list expected next is A5000 then B5000, in that order.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", string.Format("A{0}={0}:1;B{0}={1}:1", port, port + 1));
            Assert.Equal(new[] { "A" + port, "B" + port }, FTDIUtil.GetUSBDeviceList());
            // Both devices match the first ID and neither matches the second, so filtering by ID
            // is seen keeping all and keeping none.
            Assert.Equal(2, FTDIUtil.GetUSBDeviceList(0x04036001).Count);
            Assert.Empty(FTDIUtil.GetUSBDeviceList(0x04036015));
        }

        [Fact]
        public void DeviceList_BlankSerialIsListedAsUnknown()
        {
            string serial = StandIns.Cable(out _);
            var dev = new FTDI();
            dev.OpenBySerialNumber(serial);
            var data = new FTDI.FT232R_EEPROM_STRUCTURE();
            dev.ReadFT232REEPROM(data);
            data.SerialNumber = "";
            dev.WriteFT232REEPROM(data);
            // CyclePort re-enumerates the device before the list is read again, and the blank
            // serial then appears as UnknownSerialNumber.
            dev.CyclePort();
            dev.Close();
            Assert.Contains("UnknownSerialNumber", FTDIUtil.GetUSBDeviceList());
        }

        [Fact]
        public void SetSerialNumber_RelistsTheDeviceUnderItsNewSerial()
        {
            string serial = StandIns.Cable(out _);
            // The rename is checked three ways: the new serial is listed, the old one is gone, and
            // the EEPROM opened under the new serial holds it.
            FTDIUtil.SetSerialNumber(serial, "RENAMED1");
            Assert.Contains("RENAMED1", FTDIUtil.GetUSBDeviceList());
            Assert.DoesNotContain(serial, FTDIUtil.GetUSBDeviceList());
            Assert.Equal("RENAMED1", ReadEeprom("RENAMED1").SerialNumber);
        }

        [Fact]
        public void SetSerialNumber_EmptyFailsAndSameDoesNothing()
        {
            // A cable is attached, so the device list is not empty, yet no device is named ABSENT.
            StandIns.Cable(out _);
            Assert.Throws<FTDIException>(() => FTDIUtil.SetSerialNumber("ABSENT", ""));
            // Equal old and new serials return without error even though ABSENT is not attached,
            // so that case ends before any device is looked up. A different serial for the same
            // missing device throws with ABSENT in the message.
            FTDIUtil.SetSerialNumber("ABSENT", "ABSENT");
            var e = Assert.Throws<FTDIException>(() => FTDIUtil.SetSerialNumber("ABSENT", "OTHER"));
            Assert.Contains("ABSENT", e.Message);
        }

        [Fact]
        public void ConfigureFTDI_WritesTheSampleFileAndNewSerialOverrides()
        {
            string serial = StandIns.Cable(out _);
            // The sample file carries its own serial, so afterwards the device answers to PDU00001
            // rather than to the cable's serial, and the four fields checked come from the file.
            FTDIUtil.ConfigureFTDI(serial, SampleConfig);
            var data = ReadEeprom("PDU00001");
            Assert.Equal("Gardezo", data.Manufacturer);
            Assert.Equal(90, data.MaxPower);
            Assert.Equal(3, data.Cbus0);
            Assert.True(data.RIsD2XX);

            // The third argument overrides the serial from the file.
            FTDIUtil.ConfigureFTDI("PDU00001", SampleConfig, "NEWSN001");
            Assert.Equal("NEWSN001", ReadEeprom("NEWSN001").SerialNumber);
        }

        [Theory]
        [InlineData("<Chip_Details>", "<Missing>", "Missing section: Chip_Details")]
        [InlineData("<Type>FT232R</Type>", "<Type>FT2232H</Type>", "Unknown FTDI chip type")]
        [InlineData("<C0>TXLED#</C0>", "<C0>BLINK</C0>", "Unknown IO control value: BLINK")]
        public void ConfigureFTDI_BadFileFailsBeforeAnyDevice(string from, string to, string message)
        {
            string file = Path.GetTempFileName();
            string xml = File.ReadAllText(SampleConfig).Replace(from, to);
            // Renaming only the opening tag would leave the XML malformed, so the closing tag is
            // renamed too and the failure is the missing section rather than a parse error.
            if (to == "<Missing>")
                xml = xml.Replace("</Chip_Details>", "</Missing>");
            File.WriteAllText(file, xml);
            // ABSENT is not attached, so getting the configuration error shows the file is read
            // and checked before the device is looked up.
            var e = Assert.Throws<FTDIException>(() => FTDIUtil.ConfigureFTDI("ABSENT", file));
            Assert.Contains("Failed to read configuration XML", e.Message);
            Assert.Contains(message, e.Message);
        }

        [Fact]
        public void FTUSB_CarriesBytesAcrossTheCable()
        {
            string serial = StandIns.Cable(out string far);
            var near = new FTUSB();
            var other = new FTUSB();
            var arrived = new AutoResetEvent(false);
            Exception drainError = null;
            other.DataReceived += (s, e) => arrived.Set();
            // A failure inside the handler is kept in drainError and asserted after both ends
            // close, rather than left to escape from the event.
            near.DataReceived += (s, e) =>
            {
                // Drains the receive queue, as a handler should.
                try { uint n = 0; near.GetRxBytesAvailable(ref n); }
                catch (Exception ex) { drainError = ex; }
            };
            near.OpenBySerialNumber(serial);
            other.OpenBySerialNumber(far);
            near.SetBaudRate(115200);
            near.SetTimeouts(50, 50);

            uint written = 0;
            near.Write(new byte[] { 1, 2, 3 }, 3, ref written);
            Assert.True(arrived.WaitOne(5000));
            uint available = 0;
            // DataReceived on the far end does not by itself show that all three bytes are queued.
            // The count is polled up to 100 times at 10 ms, about one second, before reading.
            for (int i = 0; i < 100 && available < 3; i++, Thread.Sleep(10))
                other.GetRxBytesAvailable(ref available);
            var buffer = new byte[8];
            uint read = 0;
            // Only the bytes reported as available are read, and the comparison takes just the
            // count actually read into the 8-byte buffer.
            other.Read(buffer, available, ref read);
            Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Take((int)read));

            near.Close();
            other.Close();
            Assert.False(near.IsOpen());
            Assert.Null(drainError);
            // Opening a serial that no device has throws FTDIException, whereas the FTDI class
            // used above returns a status.
            Assert.Throws<FTDIException>(() => new FTUSB().OpenBySerialNumber("ABSENT"));
        }

        [Fact]
        public void ConfigForm_AppliesTheTypedSerialUpperCased()
        {
            string serial = StandIns.Cable(out _);
            var form = new FTDIConfigForm();
            form.Show();
            Application.DoEvents();
            // Controls are found by name with a search through all nested children, so the test
            // does not depend on how the form nests them.
            var devices = (ComboBox)form.Controls.Find("m_devCB", true)[0];
            Assert.Contains(serial, devices.Items.Cast<string>());
            devices.SelectedItem = serial;
            // The typed serial has surrounding spaces and lower case. After Apply the device is
            // listed as NEWPDU7, and the combo box shows that name too.
            form.Controls.Find("m_snTB", true)[0].Text = " newpdu7 ";
            ((Button)form.Controls.Find("m_applyBtn", true)[0]).PerformClick();
            Assert.Contains("NEWPDU7", FTDIUtil.GetUSBDeviceList());
            Assert.Contains("NEWPDU7", devices.Items.Cast<string>());

            devices.SelectedItem = "NEWPDU7";
            // OK with a configuration file and an empty serial box writes the file's settings,
            // renaming the device to PDU00001, and hides the form.
            form.Controls.Find("m_confFileTB", true)[0].Text = SampleConfig;
            form.Controls.Find("m_snTB", true)[0].Text = "";
            ((Button)form.Controls.Find("m_okBtn", true)[0]).PerformClick();
            Assert.Contains("PDU00001", FTDIUtil.GetUSBDeviceList());
            Assert.False(form.Visible);
        }
    }
}
