// Stand-in for FTDI's managed D2XX driver wrapper (FTD2XX_NET), which no registry here serves.
// It holds only the members Gardezo.FTDISharp calls. The attached devices come from the
// environment variable FTD2XX_DEVICES, e.g. "PDU00001=50001:50002;SIM00001=50002:50001":
// serial number = own loopback UDP port : peer's port. Two devices whose ports point at each
// other are the two ends of one cable. Each device's EEPROM is kept in memory in this process.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_NOT_SUPPORTED,
            FT_OTHER_ERROR
        }

        public class FT_EVENTS
        {
            public const uint FT_EVENT_RXCHAR = 0x00000001;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint ID;
            public string SerialNumber;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public ushort VendorID = 0x0403;
            public ushort ProductID = 0x6001;
            public string Manufacturer = "";
            public string ManufacturerID = "";
            public string Description = "";
            public string SerialNumber = "";
            public ushort MaxPower;
            public bool SelfPowered;
            public bool RemoteWakeup;
            public bool PullDownEnable;
            public bool SerNumEnable = true;
            public bool UseExtOsc;
            public bool HighDriveIOs;
            public bool RIsD2XX;
            public bool InvertTXD;
            public bool InvertRXD;
            public bool InvertRTS;
            public bool InvertCTS;
            public bool InvertDTR;
            public bool InvertDSR;
            public bool InvertDCD;
            public bool InvertRI;
            public byte Cbus0;
            public byte Cbus1;
            public byte Cbus2;
            public byte Cbus3;
            public byte Cbus4;

            internal FT232R_EEPROM_STRUCTURE Copy()
            {
                return (FT232R_EEPROM_STRUCTURE)MemberwiseClone();
            }
        }

        // One attached device: its serial as listed, its EEPROM and its end of the cable.
        private class Device
        {
            public string ListedSerial;
            public int Port;
            public int PeerPort;
            public FT232R_EEPROM_STRUCTURE Eeprom = new FT232R_EEPROM_STRUCTURE();
        }

        private static readonly object s_lock = new object();
        private static string s_parsedFrom;
        private static List<Device> s_devices = new List<Device>();

        private static List<Device> Devices()
        {
            lock (s_lock)
            {
                string text = Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? "";
                if (text != s_parsedFrom)
                {
                    s_parsedFrom = text;
                    s_devices = new List<Device>();
                    foreach (string entry in text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] nameAndPorts = entry.Split('=');
                        string[] ports = nameAndPorts[1].Split(':');
                        Device d = new Device();
                        d.ListedSerial = nameAndPorts[0];
                        d.Eeprom.SerialNumber = nameAndPorts[0];
                        d.Port = int.Parse(ports[0]);
                        d.PeerPort = int.Parse(ports[1]);
                        s_devices.Add(d);
                    }
                }
                return s_devices;
            }
        }

        private Device m_device;
        private UdpClient m_socket;
        private Thread m_receiver;
        private readonly Queue<byte> m_rx = new Queue<byte>();
        private EventWaitHandle m_rxEvent;

        public bool IsOpen
        {
            get { return m_device != null; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Devices().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            List<Device> devices = Devices();
            if (devicelist.Length < devices.Count)
                return FT_STATUS.FT_INVALID_PARAMETER;
            for (int i = 0; i < devices.Count; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE();
                devicelist[i].SerialNumber = devices[i].ListedSerial;
                devicelist[i].ID = (uint)devices[i].Eeprom.VendorID << 16 | devices[i].Eeprom.ProductID;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            Device device = Devices().Find(d => d.ListedSerial == serialnumber);
            if (device == null)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            try
            {
                m_socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, device.Port));
            }
            catch (SocketException)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            m_device = device;
            m_receiver = new Thread(Receive) { IsBackground = true, Name = "FTDI stand-in " + serialnumber };
            m_receiver.Start();
            return FT_STATUS.FT_OK;
        }

        private void Receive()
        {
            UdpClient socket = m_socket;
            while (true)
            {
                byte[] data;
                try
                {
                    IPEndPoint from = null;
                    data = socket.Receive(ref from);
                }
                catch (SocketException)
                {
                    if (socket.Client == null || !IsOpen)
                        return;
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                lock (m_rx)
                {
                    foreach (byte b in data)
                        m_rx.Enqueue(b);
                }
                EventWaitHandle handle = m_rxEvent;
                if (handle != null)
                    handle.Set();
            }
        }

        public FT_STATUS Close()
        {
            if (m_device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            m_device = null;
            m_socket.Close();
            m_receiver.Join();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetEventNotification(uint eventmask, EventWaitHandle eventhandle)
        {
            if (m_device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            m_rxEvent = eventhandle;
            // Bytes that arrived before the handle was given still signal it.
            lock (m_rx)
            {
                if (m_rx.Count > 0)
                    eventhandle.Set();
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (m_device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            m_socket.Send(dataBuffer, numBytesToWrite, new IPEndPoint(IPAddress.Loopback, m_device.PeerPort));
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// The read timeouts are ignored, so this returns at once with whatever is queued. In the
        /// real wrapper, a read blocks until the requested bytes arrive or the read timeout runs
        /// out.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            if (m_device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (m_rx)
            {
                numBytesRead = 0;
                while (numBytesRead < numBytesToRead && m_rx.Count > 0)
                    dataBuffer[numBytesRead++] = m_rx.Dequeue();
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            if (m_device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (m_rx)
                RxQueue = (uint)m_rx.Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            if (m_device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            foreach (var field in typeof(FT232R_EEPROM_STRUCTURE).GetFields())
                field.SetValue(ee232r, field.GetValue(m_device.Eeprom));
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            if (m_device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            m_device.Eeprom = ee232r.Copy();
            return FT_STATUS.FT_OK;
        }

        // The device leaves the bus and comes back under the serial its EEPROM now holds.
        public FT_STATUS CyclePort()
        {
            // Here only the listed serial changes, at once, and the handle stays usable. The real
            // call makes the device drop off USB and enumerate again.
            if (m_device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            m_device.ListedSerial = m_device.Eeprom.SerialNumber;
            return FT_STATUS.FT_OK;
        }

        // Line settings mean nothing on the loopback cable: they are accepted once the device is open.
        private FT_STATUS Accepted()
        {
            return m_device == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        /// <summary>
        /// These line settings are ignored here, unlike the real wrapper, which passes each one to
        /// the chip.
        /// </summary>
        public FT_STATUS SetBaudRate(uint BaudRate) { return Accepted(); }
        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity) { return Accepted(); }
        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff) { return Accepted(); }
        public FT_STATUS SetDTR(bool Enable) { return Accepted(); }
        public FT_STATUS SetRTS(bool Enable) { return Accepted(); }
        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout) { return Accepted(); }
    }
}
