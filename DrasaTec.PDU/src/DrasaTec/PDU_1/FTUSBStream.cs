/*
 * Adapts a USB serial device to the library's Stream base class, taking the serial number and baud
 * rate from the connection string. The constructor only reads settings and hooks the device's
 * data-received event. Nothing touches the hardware until Open, or Accept, which just calls Open,
 * configures the line. Read and Write move bytes through private buffers, and device exceptions
 * become a zero-length read or a skipped write.
 */
using System;
using Gardezo.FTDISharp;

namespace DrasaTec.PDU_1
{
    internal class FTUSBStream  : Stream
    {
        private FTUSB m_ftusb;
        private string m_serialNumber;
        private int m_baudRate;

        public FTUSBStream(ConnectionParameters connectionParameters)
        {
            // SerialNumber is required, so a missing key throws here before any device object
            // exists. BaudRate defaults to 9600 and may also be given in hex, e.g. "0x2580".
            m_serialNumber = connectionParameters.GetString("SerialNumber", false, null);
            m_baudRate = connectionParameters.GetInt32("BaudRate", true, 9600);

            m_ftusb = new FTUSB();
            // Subscribing here, before Open, means data arriving right after opening is already
            // forwarded.
            m_ftusb.DataReceived += new System.EventHandler(this.FTUSB_DataReceived);
        }

        public override void Accept()
        {
            this.Open();
        }

        public override void Open()
        {
            m_ftusb.OpenBySerialNumber(m_serialNumber);
            m_ftusb.SetBaudRate((uint)m_baudRate);
            // The line is fixed at 8 data bits, 1 stop bit, no parity and no flow control; only
            // the baud rate comes from the connection string.
            m_ftusb.SetDataCharacteristics(FTUSB.FT_DATA_BITS.FT_BITS_8, FTUSB.FT_STOP_BITS.FT_STOP_BITS_1, FTUSB.FT_PARITY.FT_PARITY_NONE);
            m_ftusb.SetFlowControl(FTUSB.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0);
            m_ftusb.SetDTR(true);
            m_ftusb.SetRTS(true);
            m_ftusb.SetTimeouts(50, 50);
        }

        public override bool IsOpen()
        {
            return m_ftusb.IsOpen();
        }

        public override void Close()
        {
            m_ftusb.Close();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            uint rxBytes = 0;
            uint bytesRead = 0;

            try
            {
                m_ftusb.GetRxBytesAvailable(ref rxBytes);
            }
            catch (Exception)
            {
                return 0;
            }

            // The request is clamped to what is already queued, so a call with nothing waiting
            // returns 0 instead of asking the device for more.
            count = Math.Min(count, (int)rxBytes);
            if (count > 0)
            {
                byte[] local = new byte[count];
                try
                {
                    m_ftusb.Read(local, (uint)count, ref bytesRead);
                }
                catch (Exception)
                {
                    return 0;
                }
                // Copies bytesRead rather than count, since the device may deliver fewer bytes
                // than requested.
                Array.Copy(local, 0, buffer, offset, (int)bytesRead);
            }
            return (int)bytesRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] local = new byte[count];
            // The device write takes an array from index 0, so the requested slice is copied out
            // first to honour offset.
            Array.Copy(buffer, offset, local, 0, count);

            uint bytesWritten = 0;
            try
            {
                m_ftusb.Write(local, (uint)count, ref bytesWritten);
            }
            catch (Exception)
            {
                // We don't care
            }
        }

        private void FTUSB_DataReceived(Object sender, EventArgs e)
        {
            // The sender and the original event data are dropped; subscribers see this stream's
            // event with empty arguments.
            OnDataReceived(EventArgs.Empty);
        }
    }
}
