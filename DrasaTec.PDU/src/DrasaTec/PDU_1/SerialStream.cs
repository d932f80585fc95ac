using System;
using System.IO.Ports;
using Mirotix.Platform;

namespace DrasaTec.PDU_1
{
	/// <summary>
	/// The serial stream for .NET on Windows: the port's own DataReceived event raises ours. Mono
	/// uses MonoSerialStream instead.
	/// </summary>
	internal class SerialStream : Stream
	{
		private SerialPort m_serialPort;
		private Logger m_logger;

		public SerialStream(ConnectionParameters connectionParameters, Logger logger)
		{
			m_logger = logger;

			// The same settings as MonoSerialStream: PortName required, BaudRate default 9600, 8N1,
			// no handshake.
			String portName = connectionParameters.GetString("PortName", false, null);
			int baudRate = connectionParameters.GetInt32("BaudRate", true, 9600);

			m_serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
			m_serialPort.Handshake = Handshake.None;
			m_serialPort.RtsEnable = true;
			m_serialPort.DtrEnable = true;
			m_serialPort.DataReceived += SerialPort_DataReceived;
		}

		public override void Accept()
		{
			Open();
		}

		public override void Open()
		{
			m_serialPort.Open();
		}

		public override bool IsOpen()
		{
			return m_serialPort.IsOpen;
		}

		public override void Close()
		{
			if (m_serialPort.IsOpen)
			{
				m_serialPort.Close();
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			try
			{
				// Never waits: at most the bytes already received are read.
				count = Math.Min(count, m_serialPort.BytesToRead);
				return count > 0 ? m_serialPort.Read(buffer, offset, count) : 0;
			}
			catch (Exception e)
			{
				Log("Read Exception: {0}", e);
			}
			return 0;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			try
			{
				m_serialPort.Write(buffer, offset, count);
			}
			catch (Exception e)
			{
				Log("Write Exception: {0}", e);
			}
		}

		private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			OnDataReceived(EventArgs.Empty);
		}

		private void Log(string format, params object[] args)
		{
			if (m_logger != null)
				m_logger.Log("SerialStream:" + format, args);
		}
	}
}
