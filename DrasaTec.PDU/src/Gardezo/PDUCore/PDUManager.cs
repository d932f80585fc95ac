/*
 * Polls the system for FTDI USB serial numbers and serial port names, and talks to one connected
 * PDU through a client. DeviceScan and a timer both run Scan under one lock, and an event is
 * raised only when a list differs from the last one reported. Connect must run before the other
 * members, because it opens the client, builds the six port and two supply wrappers and fills the
 * four cached common parameters. Most properties forward each access to the client, while the
 * cached parameters are written through on set, and Download sends a file in fixed-size blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using DrasaTec.PDU_1;
using Gardezo.FTDISharp;

namespace Gardezo.PDUCore
{
    /// <summary>
    /// Finds PDUs on USB and serial ports, connects to one and gives access to its ports, supplies
    /// and settings. Events name this manager as their sender.
    /// </summary>
    public class PDUManager : PDU
    {
        /// <summary>
        /// Both the delay before the timer's first tick and the period between ticks.
        /// </summary>
        private const int SCAN_INTERVAL_MS = 2000;
        private const int DOWNLOAD_BLOCK_SIZE = 240;

        public event DeviceDetectionHandler DeviceDetection;
        public event COMDetectionHandler COMDevicesChanged;
        public event OpenedHandler Opened;
        public event ClosedHandler Closed;
        public event ErrorHandler Error;
        public event ProgressHandler DownloadProgress;
        public event ProgressHandler CalibrationProgress;

        private Timer m_scanTimer;
        private readonly object m_scanLock = new object();
        /// <summary>
        /// The lists last reported; null means nothing has been reported yet, which makes the next
        /// scan raise that list's event.
        /// </summary>
        private List<string> m_usbDevices;
        private List<string> m_comDevices;

        private PDUPort[] m_ports;
        private PDUPowerSupply[] m_psus;

        private ushort m_majorFaultRetry_min;
        private ushort m_portCheckTimeout_ms;
        private ushort m_portStartupDelay_ms;
        private ushort m_psuCheckTimeout_ms;

        /// <summary>
        /// Reports the USB serials and serial port names at every call, then again whenever either
        /// list changes, from the scan timer's thread.
        /// </summary>
        public void DeviceScan()
        {
            // Clearing both lists under the lock forces this call to report them even when nothing
            // changed, without interleaving with a timer scan.
            lock (m_scanLock)
            {
                m_usbDevices = m_comDevices = null;
                Scan(null);
            }
            // The timer is made only once, and later calls just force a report; its first tick
            // comes 2000 ms after the first call.
            if (m_scanTimer == null)
                m_scanTimer = new Timer(Scan, null, SCAN_INTERVAL_MS, SCAN_INTERVAL_MS);
        }

        /// <summary>
        /// Runs on the caller's thread from DeviceScan and on thread-pool threads from the timer,
        /// and the lock keeps two scans from overlapping. Handlers are called while the lock is
        /// held.
        /// </summary>
        private void Scan(object state)
        {
            lock (m_scanLock)
            {
                try
                {
                    List<string> usbDevices = FTDIUtil.GetUSBDeviceList();
                    // SequenceEqual compares in order, so the same devices listed in a different
                    // order also count as a change.
                    if (m_usbDevices == null || !usbDevices.SequenceEqual(m_usbDevices))
                    {
                        m_usbDevices = usbDevices;
                        DeviceDetectionHandler handler = DeviceDetection;
                        if (handler != null)
                            handler(this, usbDevices);
                    }

                    List<string> comDevices = new List<string>(SerialPort.GetPortNames());
                    if (m_comDevices == null || !comDevices.SequenceEqual(m_comDevices))
                    {
                        m_comDevices = comDevices;
                        COMDetectionHandler handler = COMDevicesChanged;
                        if (handler != null)
                            handler(this, comDevices);
                    }
                }
                catch (Exception e)
                {
                    // Any failure in either list is reported through Error. If the USB list
                    // failed, the serial ports are not scanned until the next tick.
                    ErrorHandler handler = Error;
                    if (handler != null)
                        handler(this, "Device scan failed", e);
                }
            }
        }

        /// <summary>
        /// Connects to a serial port by its name, otherwise to a USB device by its serial number,
        /// and loads the PDU's parameters. Throws when the connection fails.
        /// </summary>
        public void Connect(string name)
        {
            // A name counts as a serial port only if the system lists it at this moment (for
            // example "COM3"). Any other name, such as "PDU00001", is tried as a USB serial
            // number.
            string connectionString = SerialPort.GetPortNames().Contains(name)
                ? "Stream=serial;PortName=" + name
                : "Stream=ftusb;SerialNumber=" + name;

            // Every call builds a new client. If Open throws, m_ports and m_psus still hold
            // whatever an earlier connection left there.
            m_client = new Client();
            m_client.Closed += Client_Closed;
            VersionInfo remoteVersion = m_client.Open(connectionString);

            // GetPort indexes this array by the enum's numeric value, so it only works for values
            // 0 to 5.
            m_ports = new PDUPort[6];
            for (int i = 0; i < m_ports.Length; i++)
                m_ports[i] = new PDUPort(this, (Port)i);
            // GetPsu also indexes by the enum value, which requires Psu1 and Psu2 to be 0 and 1.
            m_psus = new PDUPowerSupply[] { new PDUPowerSupply(this, Psu.Psu1), new PDUPowerSupply(this, Psu.Psu2) };

            // Each CommonParam value costs one request. A value with no case in RefreshFromPDU is
            // requested and then dropped.
            foreach (CommonParam param in Enum.GetValues(typeof(CommonParam)))
                RefreshFromPDU(param);

            // Opened is raised only after the parameters are loaded, and it carries the remote
            // version in its text form.
            OpenedHandler handler = Opened;
            if (handler != null)
                handler(this, remoteVersion.ToString());
        }

        /// <summary>
        /// Closes the connection; harmless when not connected.
        /// </summary>
        public void Disconnect()
        {
            m_client.Close();
        }

        public bool IsOpened
        {
            get { return m_client.IsOpen(); }
        }

        private void Client_Closed(object sender, ClosedEventArgs e)
        {
            ClosedHandler handler = Closed;
            if (handler != null)
                handler(this, e.Message, e.Error ? new ConnectionException(e.Message) : null);
        }

        public string Model
        {
            // This property and the others that call the client ask the PDU on every read, so
            // nothing is cached.
            get { return m_client.GetPartNumber(); }
        }

        public string SerialNumber
        {
            get { return m_client.GetSerialNumber(); }
        }

        public ushort[] GetPWMValues()
        {
            return m_client.GetPWMData();
        }

        public ushort GetConfigVersion()
        {
            return m_client.GetConfigVersion();
        }

        public LogTime FanOnTime
        {
            get { return m_client.GetFanOnTime(); }
        }

        public LogTime PDUOnTime
        {
            get { return m_client.GetPDUOnTime(); }
        }

        public PsuFault LastPowerSupplyFault
        {
            get { return m_client.GetPsuFault(); }
        }

        public PortFault LastPortFault
        {
            get { return m_client.GetPortFault(); }
        }

        public PDUPort GetPort(Port port)
        {
            return m_ports[(int)port];
        }

        public PDUPowerSupply GetPsu(Psu psu)
        {
            return m_psus[(int)psu];
        }

        /// <summary>
        /// Setters update the cached value, then write it to the PDU.
        /// </summary>
        public ushort MajorFaultRetry_min
        {
            get { return m_majorFaultRetry_min; }
            set
            {
                // The cache is updated before the write, so if SetCommonParameter throws, the
                // getter returns a value the PDU never received until RefreshFromPDU reads it
                // again.
                m_majorFaultRetry_min = value;
                m_client.SetCommonParameter(CommonParam.MajorFaultRetry_min, value);
            }
        }

        public ushort PortCheckTimeout_ms
        {
            get { return m_portCheckTimeout_ms; }
            set
            {
                m_portCheckTimeout_ms = value;
                m_client.SetCommonParameter(CommonParam.PortCheckTimeout_ms, value);
            }
        }

        public ushort PortStartupDelay_ms
        {
            get { return m_portStartupDelay_ms; }
            set
            {
                m_portStartupDelay_ms = value;
                m_client.SetCommonParameter(CommonParam.PortStartupDelay_ms, value);
            }
        }

        public ushort PsuCheckTimeout_ms
        {
            get { return m_psuCheckTimeout_ms; }
            set
            {
                m_psuCheckTimeout_ms = value;
                m_client.SetCommonParameter(CommonParam.PsuCheckTimeout_ms, value);
            }
        }

        /// <summary>
        /// Reads one common parameter from the PDU into its cached value.
        /// </summary>
        public void RefreshFromPDU(CommonParam commonParam)
        {
            ushort value = m_client.GetCommonParameter(commonParam);
            // A parameter with no case leaves every cached value unchanged, even though it was
            // still requested from the PDU.
            switch (commonParam)
            {
                case CommonParam.MajorFaultRetry_min:
                    m_majorFaultRetry_min = value;
                    break;
                case CommonParam.PortCheckTimeout_ms:
                    m_portCheckTimeout_ms = value;
                    break;
                case CommonParam.PortStartupDelay_ms:
                    m_portStartupDelay_ms = value;
                    break;
                case CommonParam.PsuCheckTimeout_ms:
                    m_psuCheckTimeout_ms = value;
                    break;
            }
        }

        public Modes OperatingMode
        {
            get { return m_client.GetOperatingMode(); }
            set { m_client.SetOperatingMode(value); }
        }

        /// <summary>
        /// One request on AllPorts, then each port's cached value is read back.
        /// </summary>
        public void SetAllPortsParameter(PortParam param, ushort value)
        {
            m_client.SetPortParameter(Port.AllPorts, param, value);
            // m_ports is filled only by Connect, so this method and SetAllPsusParameter need a
            // connection first.
            foreach (PDUPort port in m_ports)
                port.RefreshFromPDU(param);
        }

        /// <summary>
        /// One request on AllPsus, then each supply's cached value is read back.
        /// </summary>
        public void SetAllPsusParameter(PsuParam param, ushort value)
        {
            m_client.SetPsuParameter(Psu.AllPsus, param, value);
            foreach (PDUPowerSupply psu in m_psus)
                psu.RefreshFromPDU(param);
        }

        public AdcScaling GetAdcScaleFactor(AdcType type)
        {
            return m_client.GetAdcScaleFactor(type);
        }

        public AdcSpeedSetting AdcRegisterSetting
        {
            get { return m_client.GetAdcSpeedSetting(); }
            set { m_client.SetAdcSpeedSetting(value); }
        }

        public ushort AdcAveraging
        {
            get { return m_client.GetAdcAveraging(); }
            set { m_client.SetAdcAveraging(value); }
        }

        public ushort AdcTimeTaken
        {
            get { return m_client.GetAdcTimeTaken(); }
        }

        /// <summary>
        /// Writes the PDU's current configuration into its EEPROM.
        /// </summary>
        public void SaveToEEPROM()
        {
            m_client.WriteConfigData();
        }

        /// <summary>
        /// Sends a firmware file in 240-byte blocks, raising DownloadProgress from 0 to 100.
        /// </summary>
        public void Download(string fileName)
        {
            // The whole file is read before DownloadStart, so a missing file throws before
            // anything is sent.
            byte[] image = File.ReadAllBytes(fileName);

            StartData start = new StartData();
            start.DataLength = (uint)image.Length;
            m_client.DownloadStart(start);
            OnDownloadProgress(0);

            // Example: a 500-byte image goes in blocks of 240, 240 and 20 bytes and reports 48, 96
            // and 100 percent. An empty file sends no block, so DownloadProgress never reaches
            // 100.
            for (int pos = 0; pos < image.Length; pos += DOWNLOAD_BLOCK_SIZE)
            {
                FileData block = new FileData();
                block.DataLength = (uint)Math.Min(DOWNLOAD_BLOCK_SIZE, image.Length - pos);
                // Array.Copy needs block.Data to hold at least DataLength bytes, and it throws
                // otherwise.
                Array.Copy(image, pos, block.Data, 0, (int)block.DataLength);
                m_client.Download(block);
                OnDownloadProgress(100.0 * (pos + block.DataLength) / image.Length);
            }

            // DownloadEnd takes a newly constructed EndData and raises no progress event of its
            // own.
            m_client.DownloadEnd(new EndData());
        }

        private void OnDownloadProgress(double progress)
        {
            ProgressHandler handler = DownloadProgress;
            if (handler != null)
                handler(this, progress);
        }
    }
}
