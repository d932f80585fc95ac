using System;
using System.Text;
using System.Reflection;
using System.Threading;
using Mirotix.Platform;

namespace DrasaTec.PDU_1
{
	/// <summary>
	/// Implementation of the request/response protocol base class from the
	/// server side.
	/// </summary>
	public abstract class Server
	{
		/// <summary>
		/// Version information for this server.
		/// </summary>
		public readonly VersionInfo VersionInfo = new VersionInfo("2;PDU;1;" + Assembly.GetExecutingAssembly().GetName().Version.ToString());

		/// <summary>
		/// Logger object to send message to
		/// </summary>
		private Logger _Logger = new Logger(null, true);

		/// <summary>
		/// Protocol core handling the connection.
		/// </summary>
		private Core _Core;

		/// <summary>
		/// Constructor with a logger object to send messages to.
		/// </summary>
		public Server(Logger logger)
			: this()
		{
			// The supplied logger replaces the default one, which has a null writer. A null
			// argument is stored as it is.
			_Logger = logger;
		}
		/// <summary>
		/// Default Constructor
		/// </summary>
		public Server()
		{
		}
		/// <summary>
		/// Establish a connection at the server for accepting client requests.
		/// </summary>
		/// <param name="connectionString">Connection string containing communication
		/// settings.  The syntax must be
		/// "parameter1=value1;parameter2=value2..."  Valid parameter/value settings
		/// and their defaults are: [required] Stream=stream (serial, pdp, or ftusb),
		/// Debug=true or false (false), [serial] PortName=port (required),
		/// [serial, ftusb] BaudRate=baud (9600), [ftusb] SerialNumber=device serial
		/// (required), [pdp] Host=local address (required), [pdp] Port=local port
		/// (required). </param>
		public void Accept(string connectionString)
		{
			// A missing Stream parameter makes stream null, so none of the comparisons match and
			// the ArgumentException below is thrown.
			ConnectionParameters cp = new ConnectionParameters(connectionString);
			string stream = cp.GetString("Stream", false, null);
			// Debug defaults to false. When it is off, the streams and the link receive a null
			// logger.
			bool debug = cp.GetBoolean("Debug", true, false);
			Stream stm = null;
			if ("serial".Equals(stream))
			{
				// Mono gets a separate serial stream class. The settings come from the same
				// parameter set.
				if (SystemUtilities.IsMono())
				{
					stm = new MonoSerialStream(cp, debug ? _Logger : null);
				}
				else
				{
					stm = new SerialStream(cp, debug ? _Logger : null);
				}
			}
			if ("pdp".Equals(stream))
			{
				stm = new PDPStream(cp, debug ? _Logger : null);
			}
			if ("ftusb".Equals(stream))
			{
				// The USB stream is the only one that never receives a logger, even when debug is
				// enabled.
				stm = new FTUSBStream(cp);
			}
			if (stm == null)
			{
				throw new ArgumentException(String.Format("Unknown stream type '{0}'.",
				   stream), "connectionString");
			}
			// Both event handlers are attached before Accept, so messages and closes that happen
			// during or right after Accept are not missed.
			_Core = new Core(new Link(stm, debug ? _Logger : null));
			_Core.MessageReceived += new Core.MessageReceivedEventHandler(_Core_MessageReceived);
			_Core.Closed += new EventHandler<ClosedEventArgs>(_Core_Closed);
			_Core.Accept(VersionInfo);
		}
		/// <summary>
		/// Determines whether the connection is open.
		/// </summary>
		public bool IsOpen()
		{
			// _Core is only assigned by Accept, so this and Close throw NullReferenceException if
			// they are called first.
			return _Core.IsOpen();
		}

		/// <summary>
		/// Close the server side connection.
		/// </summary>
		public void Close()
		{
			_Core.Close();
		}

		/// <summary>
		/// Poll the system.
		/// </summary>
		protected abstract void Poll();

		/// <summary>
		/// Set the part number.
		/// </summary>
		/// <param name="pnum">Part number.</param>
		protected abstract void SetPartNumber(string pnum);

		/// <summary>
		/// Get the part number.
		/// </summary>
		protected abstract void GetPartNumber();

		/// <summary>
		/// Set the serial number.
		/// </summary>
		/// <param name="snum">Serial number.</param>
		protected abstract void SetSerialNumber(string snum);

		/// <summary>
		/// Get the serial number.
		/// </summary>
		protected abstract void GetSerialNumber();

		/// <summary>
		/// Set a common parameter.
		/// </summary>
		/// <param name="param">Parameter to set.</param>
		/// <param name="value">New parameter value.</param>
		protected abstract void SetCommonParameter(CommonParam param, ushort value);

		/// <summary>
		/// Get a common parameter.
		/// </summary>
		/// <param name="param">Parameter to get.</param>
		protected abstract void GetCommonParameter(CommonParam param);

		/// <summary>
		/// Get the PDU on time log.
		/// </summary>
		protected abstract void GetPDUOnTime();

		/// <summary>
		/// Get the fan on time log.
		/// </summary>
		protected abstract void GetFanOnTime();

		/// <summary>
		/// Set the operating mode.
		/// </summary>
		/// <param name="mode">New operating mode.</param>
		protected abstract void SetOperatingMode(Modes mode);

		/// <summary>
		/// Get the operating mode.
		/// </summary>
		protected abstract void GetOperatingMode();

		/// <summary>
		/// Download start.
		/// </summary>
		/// <param name="data">Download start data.</param>
		protected abstract void DownloadStart(StartData data);

		/// <summary>
		/// Download a file.
		/// </summary>
		/// <param name="data">File data.</param>
		protected abstract void Download(FileData data);

		/// <summary>
		/// Download end.
		/// </summary>
		/// <param name="data">Download end data.</param>
		protected abstract void DownloadEnd(EndData data);

		/// <summary>
		/// Get the ADC data.
		/// </summary>
		protected abstract void GetADCData();

		/// <summary>
		/// Get the PSU PWM data.
		/// </summary>
		protected abstract void GetPWMData();

		/// <summary>
		/// Set a PSU parameter.
		/// </summary>
		/// <param name="psu">PSU to address.</param>
		/// <param name="param">Parameter to set.</param>
		/// <param name="value">New parameter value.</param>
		protected abstract void SetPsuParameter(Psu psu, PsuParam param, ushort value);

		/// <summary>
		/// Get a PSU parameter.
		/// </summary>
		/// <param name="psu">PSU to address.</param>
		/// <param name="param">Parameter to get.</param>
		protected abstract void GetPsuParameter(Psu psu, PsuParam param);

		/// <summary>
		/// Set whether or not a PSU is in closed loop mode.
		/// </summary>
		/// <param name="psu">PSU to address.</param>
		/// <param name="closed">True for closed loop mode.</param>
		protected abstract void SetPwmClosedLoop(Psu psu, bool closed);

		/// <summary>
		/// Get whether or not a PSU is in closed loop mode.
		/// </summary>
		/// <param name="psu">PSU to address.</param>
		protected abstract void GetPwmClosedLoop(Psu psu);

		/// <summary>
		/// Set the pwm duty cycle value for open loop mode.
		/// </summary>
		/// <param name="psu">PSU to address.</param>
		/// <param name="pwmDuty">PWM duty cycle.</param>
		protected abstract void SetPwmDuty(Psu psu, ushort pwmDuty);

		/// <summary>
		/// Get the pwm duty cycle value for open loop mode.
		/// </summary>
		/// <param name="psu">PSU to address.</param>
		protected abstract void GetPwmDuty(Psu psu);

		/// <summary>
		/// Get PSU states.
		/// </summary>
		/// <param name="psu">PSU to address.</param>
		protected abstract void GetPsuState(Psu psu);

		/// <summary>
		/// Get PSU faults.
		/// </summary>
		protected abstract void GetPsuFault();

		/// <summary>
		/// Set a port parameter.
		/// </summary>
		/// <param name="port">Port to address.</param>
		/// <param name="param">Parameter to set.</param>
		/// <param name="value">New parameter value.</param>
		protected abstract void SetPortParameter(Port port, PortParam param, ushort value);

		/// <summary>
		/// Get a port parameter.
		/// </summary>
		/// <param name="port">Port to address.</param>
		/// <param name="param">Parameter to get.</param>
		protected abstract void GetPortParameter(Port port, PortParam param);

		/// <summary>
		/// Get port states.
		/// </summary>
		/// <param name="port">Port to address.</param>
		protected abstract void GetPortState(Port port);

		/// <summary>
		/// Get port faults.
		/// </summary>
		protected abstract void GetPortFault();

		/// <summary>
		/// Get the ADC calibration scale factors.
		/// </summary>
		/// <param name="type">ADC type.</param>
		protected abstract void GetAdcScaleFactor(AdcType type);

		/// <summary>
		/// Set the ADC calibration scale factors.
		/// </summary>
		/// <param name="type">ADC type.</param>
		/// <param name="scaling">New scale factors.</param>
		protected abstract void SetAdcScaleFactor(AdcType type, AdcScaling scaling);

		/// <summary>
		/// Get the ADC speed setting.
		/// </summary>
		protected abstract void GetAdcSpeedSetting();

		/// <summary>
		/// Set the ADC speed setting.
		/// </summary>
		/// <param name="setting">New ADC speed setting.</param>
		protected abstract void SetAdcSpeedSetting(AdcSpeedSetting setting);

		/// <summary>
		/// Get the ADC averaging.
		/// </summary>
		protected abstract void GetAdcAveraging();

		/// <summary>
		/// Set the ADC averaging.
		/// </summary>
		/// <param name="value">New ADC averaging.</param>
		protected abstract void SetAdcAveraging(ushort value);

		/// <summary>
		/// Get the time taken to acquire a valid ADC value.
		/// </summary>
		protected abstract void GetAdcTimeTaken();

		/// <summary>
		/// Write current configuration values into EEPROM.
		/// </summary>
		protected abstract void WriteConfigData();

		/// <summary>
		/// Get the version of the current configuration in EEPROM.
		/// </summary>
		protected abstract void GetConfigVersion();

		/// <summary>
		/// Issue a software reset.
		/// </summary>
		protected abstract void IssueReset();

		/// <summary>
		/// Poll the system.
		/// </summary>
		/// <param name="retVal">Encoded info flags for all channels.</param>
		protected void PollReturn(Info retVal)
		{
			// Every reply is framed by a WriteMessageBegin and WriteMessageEnd pair around its
			// body, and the first byte is the reply code.
			_Core.WriteMessageBegin((byte) Message.PollReturn);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Set the part number.
		/// </summary>
		protected void SetPartNumberReturn()
		{
			_Core.WriteMessageBegin((byte) Message.SetPartNumberReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the part number.
		/// </summary>
		/// <param name="retVal">Null terminated part number string.
		/// </param>
		protected void GetPartNumberReturn(string retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetPartNumberReturn);
			// ASCII encoding turns characters outside the ASCII range into '?', so each character
			// becomes exactly one byte. 15 bytes plus the trailing zero matches the 16-byte limit
			// the server applies when receiving a part number.
			byte[] bytes = Encoding.ASCII.GetBytes(retVal);
			if (bytes.Length > 15)
			{
				throw new Exception(String.Format("Sent string length of "
					+ "{0} for retVal exceeds maximum size of 15",
					bytes.Length));
			}
			for (int i = 0; i < bytes.Length; ++i)
			{
				_Core.WriteByte(bytes[i]);
			}
			// The zero terminator is always written, including after an empty string, which is
			// sent as the single byte 0.
			_Core.WriteByte(0);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Set the serial number
		/// </summary>
		protected void SetSerialNumberReturn()
		{
			_Core.WriteMessageBegin((byte) Message.SetSerialNumberReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the serial number.
		/// </summary>
		/// <param name="retVal">Null terminated serial number string.
		/// </param>
		protected void GetSerialNumberReturn(string retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetSerialNumberReturn);
			byte[] bytes = Encoding.ASCII.GetBytes(retVal);
			// The limit is 12 bytes plus the terminator, matching the 13-byte receive buffer used
			// for serial numbers.
			if (bytes.Length > 12)
			{
				throw new Exception(String.Format("Sent string length of "
					+ "{0} for retVal exceeds maximum size of 12",
					bytes.Length));
			}
			for (int i = 0; i < bytes.Length; ++i)
			{
				_Core.WriteByte(bytes[i]);
			}
			_Core.WriteByte(0);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Set a common parameter.
		/// </summary>
		protected void SetCommonParameterReturn()
		{
			_Core.WriteMessageBegin((byte) Message.SetCommonParameterReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get a common parameter.
		/// </summary>
		/// <param name="retVal">Current or uploaded common parameter value.
		/// </param>
		protected void GetCommonParameterReturn(ushort retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetCommonParameterReturn);
			_Core.WriteUInt16(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the PDU on time log.
		/// </summary>
		/// <param name="retVal">PDU on time log.</param>
		protected void GetPDUOnTimeReturn(LogTime retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetPDUOnTimeReturn);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the fan on time log.
		/// </summary>
		/// <param name="retVal">Fan on time log.</param>
		protected void GetFanOnTimeReturn(LogTime retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetFanOnTimeReturn);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Set the operating mode.
		/// </summary>
		protected void SetOperatingModeReturn()
		{
			_Core.WriteMessageBegin((byte) Message.SetOperatingModeReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the operating mode.
		/// </summary>
		/// <param name="retVal">Current or uploaded operating mode.</param>
		protected void GetOperatingModeReturn(Modes retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetOperatingModeReturn);
			// The enum is narrowed to a byte, so only values from 0 to 255 are sent as they are.
			_Core.WriteByte((byte) retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Download start.
		/// </summary>
		protected void DownloadStartReturn()
		{
			_Core.WriteMessageBegin((byte) Message.DownloadStartReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Download a file.
		/// </summary>
		protected void DownloadReturn()
		{
			_Core.WriteMessageBegin((byte) Message.DownloadReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Download end.
		/// </summary>
		protected void DownloadEndReturn()
		{
			_Core.WriteMessageBegin((byte) Message.DownloadEndReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the ADC data.
		/// </summary>
		/// <param name="retVal">ADC data in millivolts or
		/// milliamperes.</param>
		protected void GetADCDataReturn(short[] retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetADCDataReturn);
			// A count byte comes first, followed by 16-bit values. Sixteen values take 1 + 32
			// bytes, and a cap of 16 keeps the byte cast of the length lossless.
			if (retVal.Length > 16)
			{
				throw new Exception(String.Format("Sent array length of {0} for retVal exceeds maximum size of 16", retVal.Length));
			}
			_Core.WriteByte((byte) retVal.Length);
			for (int i = 0; i < retVal.Length; ++i)
			{
				_Core.WriteInt16(retVal[i]);
			}
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the PSU PWM data.
		/// </summary>
		/// <param name="retVal">PSU PWM data</param>
		protected void GetPWMDataReturn(ushort[] retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetPWMDataReturn);
			// At most two values are sent. With two values, the body is 1 + 4 bytes.
			if (retVal.Length > 2)
			{
				throw new Exception(String.Format("Sent array length of {0} for retVal exceeds maximum size of 2", retVal.Length));
			}
			_Core.WriteByte((byte) retVal.Length);
			for (int i = 0; i < retVal.Length; ++i)
			{
				_Core.WriteUInt16(retVal[i]);
			}
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Set a PSU parameter.
		/// </summary>
		protected void SetPsuParameterReturn()
		{
			_Core.WriteMessageBegin((byte) Message.SetPsuParameterReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get a PSU parameter.
		/// </summary>
		/// <param name="retVal">Current or uploaded parameter value.
		/// </param>
		protected void GetPsuParameterReturn(ushort retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetPsuParameterReturn);
			_Core.WriteUInt16(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Set whether or not a PSU is in closed loop mode.
		/// </summary>
		protected void SetPwmClosedLoopReturn()
		{
			_Core.WriteMessageBegin((byte) Message.SetPwmClosedLoopReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get whether or not a PSU is in closed loop mode.
		/// </summary>
		/// <param name="retVal">True if in closed loop mode.</param>
		protected void GetPwmClosedLoopReturn(bool retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetPwmClosedLoopReturn);
			// A bool is written by the core's own encoding. The matching request is decoded with
			// ReadBool.
			_Core.WriteBool(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Set the pwm duty cycle value for open loop mode.
		/// </summary>
		protected void SetPwmDutyReturn()
		{
			_Core.WriteMessageBegin((byte) Message.SetPwmDutyReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the pwm duty cycle value for open loop mode.
		/// </summary>
		/// <param name="retVal">PWM duty cycle.</param>
		protected void GetPwmDutyReturn(ushort retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetPwmDutyReturn);
			_Core.WriteUInt16(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get PSU states.
		/// </summary>
		/// <param name="retVal">PSU state byte.</param>
		protected void GetPsuStateReturn(PsuStates retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetPsuStateReturn);
			_Core.WriteByte((byte) retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get PSU faults.
		/// </summary>
		/// <param name="retVal">PSU fault bits.</param>
		protected void GetPsuFaultReturn(PsuFault retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetPsuFaultReturn);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Set a port parameter.
		/// </summary>
		protected void SetPortParameterReturn()
		{
			_Core.WriteMessageBegin((byte) Message.SetPortParameterReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get a port parameter.
		/// </summary>
		/// <param name="retVal">Current or uploaded port parameter in
		/// milliamperes.</param>
		protected void GetPortParameterReturn(ushort retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetPortParameterReturn);
			_Core.WriteUInt16(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get port states.
		/// </summary>
		/// <param name="retVal">Port State bits.</param>
		protected void GetPortStateReturn(PortStates retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetPortStateReturn);
			_Core.WriteByte((byte) retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get port faults.
		/// </summary>
		/// <param name="retVal">Port Fault bits.</param>
		protected void GetPortFaultReturn(PortFault retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetPortFaultReturn);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the ADC calibration scale factors.
		/// </summary>
		/// <param name="retVal">Current scale factor structure.</param>
		protected void GetAdcScaleFactorReturn(AdcScaling retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetAdcScaleFactorReturn);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Set the ADC calibration scale factors.
		/// </summary>
		protected void SetAdcScaleFactorReturn()
		{
			_Core.WriteMessageBegin((byte) Message.SetAdcScaleFactorReturn);
			_Core.WriteMessageEnd();
		}
		
		/// <summary>
		/// Get the ADC speed setting.
		/// </summary>
		/// <param name="retVal">Current ADC speed setting.</param>
		protected void GetAdcSpeedSettingReturn(AdcSpeedSetting retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetAdcSpeedSettingReturn);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Set the ADC speed setting.
		/// </summary>
		protected void SetAdcSpeedSettingReturn()
		{
			_Core.WriteMessageBegin((byte) Message.SetAdcSpeedSettingReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the ADC averaging.
		/// </summary>
		/// <param name="retVal">Current ADC averaging.</param>
		protected void GetAdcAveragingReturn(ushort retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetAdcAveragingReturn);
			_Core.WriteUInt16(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Set the ADC averaging.
		/// </summary>
		protected void SetAdcAveragingReturn()
		{
			_Core.WriteMessageBegin((byte) Message.SetAdcAveragingReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the time taken to acquire a valid ADC value.
		/// </summary>
		/// <param name="retVal">Time taken to acquire a valid ADC value in 
		/// milliseconds.</param>
		protected void GetAdcTimeTakenReturn(ushort retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetAdcTimeTakenReturn);
			_Core.WriteUInt16(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Write current configuration values into EEPROM.
		/// </summary>
		protected void WriteConfigDataReturn()
		{
			_Core.WriteMessageBegin((byte) Message.WriteConfigDataReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Get the version of the current configuration in EEPROM.
		/// </summary>
		/// <param name="retVal">EEPROM configuration version.</param>
		protected void GetConfigVersionReturn(ushort retVal)
		{
			_Core.WriteMessageBegin((byte) Message.GetConfigVersionReturn);
			_Core.WriteUInt16(retVal);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Send a protocol level error to the client.
		/// </summary>
		/// <param name="type">Specifies the type of exception being thrown.
		/// </param>
		protected void DrasaTecException(DrasaTecException.ExceptionType type)
		{
			_Core.WriteMessageBegin((byte) Message.DrasaTecException);
			// The exception type is an int-based enum but is sent as one byte, so its declared
			// position is the wire code.
			_Core.WriteByte((byte) type);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Issue a software reset
		/// </summary>
		protected void IssueResetReturn()
		{
			_Core.WriteMessageBegin((byte) Message.IssueResetReturn);
			_Core.WriteMessageEnd();
		}

		/// <summary>
		/// Handle MessageReceived events from the CORE.
		/// </summary>
		private void _Core_MessageReceived()
		{
			// Runs for each incoming message. The request body is read here, on the thread that
			// raised the event, and every handler except IssueReset is then queued to the thread
			// pool. Reading first keeps the link's read position correct, because ReadMessageEnd
			// below must find the body already consumed. Because handlers run later on pool
			// threads, replies can leave in a different order than the requests arrived, and two
			// handlers can run at the same time.
			byte message = _Core.ReadMessageBegin();
			switch (message)
			{
				case (byte) Message.IssueReset:
				{
					// IssueReset is the only handler called inline, so it has finished before
					// ReadMessageEnd runs and before the next message is dispatched.
					IssueReset();
					break;
				}
				case (byte) Message.Poll:
				{
					// Parameterless requests use the private object overloads so that the method
					// group fits the WaitCallback signature.
					ThreadPool.QueueUserWorkItem(new WaitCallback(Poll));
					break;
				}
				case (byte) Message.SetPartNumber:
				{
					string pnum;
					// The buffer holds 15 characters plus the zero terminator. Bytes are stored
					// until a zero is read or the buffer is full, and the terminator itself is
					// written into the buffer.
					byte[] char16 = new byte[16];
					int indexChar16 = 0;
					while (indexChar16 < char16.Length &&
						 (char16[indexChar16] = _Core.ReadByte()) != 0)
					{
						++indexChar16;
					}
					// The index only reaches 16 when 16 non-zero bytes arrive with no terminator,
					// which means 15 characters is the most accepted. For "AB12" followed by 0,
					// the index stops at 4 and GetString returns "AB12". This exception leaves the
					// handler before ReadMessageEnd is called.
					if (indexChar16 == char16.Length)
					{
						throw new Exception("Received string "
							+ "length for pnum exceeds maximum size "
							+ "of 15");
					}
					// Only the bytes before the terminator are decoded, so the zero never becomes
					// part of the string. An empty string, meaning the first byte was 0, is passed
					// on as "".
					pnum = Encoding.ASCII.GetString(char16, 0,
						indexChar16);
					// Each case has its own block scope, so every closure captures its own copy of
					// the decoded values. A later message cannot change the values seen by a
					// handler that is still queued.
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						SetPartNumber(pnum);
					});
					break;
				}
				case (byte) Message.GetPartNumber:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetPartNumber));
					break;
				}
				case (byte) Message.SetSerialNumber:
				{
					string snum;
					// This works the same way as the part number but with a 13-byte buffer, so at
					// most 12 characters are accepted and a 13th non-zero byte throws.
					byte[] char13 = new byte[13];
					int indexChar13 = 0;
					while (indexChar13 < char13.Length &&
						 (char13[indexChar13] = _Core.ReadByte()) != 0)
					{
						++indexChar13;
					}
					if (indexChar13 == char13.Length)
					{
						throw new Exception("Received string "
							+ "length for snum exceeds maximum size "
							+ "of 12");
					}
					snum = Encoding.ASCII.GetString(char13, 0,
						indexChar13);
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						SetSerialNumber(snum);
					});
					break;
				}
				case (byte) Message.GetSerialNumber:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetSerialNumber));
					break;
				}
				case (byte) Message.SetCommonParameter:
				{
					// The byte is cast to the enum without any range check, so values that are not
					// defined reach the handler unchanged.
					CommonParam param = (CommonParam) _Core.ReadByte();
					ushort value = _Core.ReadUInt16();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						SetCommonParameter(param, value);
					});
					break;
				}
				case (byte) Message.GetCommonParameter:
				{
					CommonParam param = (CommonParam) _Core.ReadByte();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						GetCommonParameter(param);
					});
					break;
				}
				case (byte) Message.GetPDUOnTime:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetPDUOnTime));
					break;
				}
				case (byte) Message.GetFanOnTime:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetFanOnTime));
					break;
				}
				case (byte) Message.SetOperatingMode:
				{
					Modes mode = (Modes) _Core.ReadByte();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						SetOperatingMode(mode);
					});
					break;
				}
				case (byte) Message.GetOperatingMode:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetOperatingMode));
					break;
				}
				case (byte) Message.DownloadStart:
				{
					// Structured bodies are decoded by their own Read methods before queuing. A
					// Read that consumes too few or too many bytes would misalign ReadMessageEnd.
					StartData data = new StartData().Read(_Core);
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						DownloadStart(data);
					});
					break;
				}
				case (byte) Message.Download:
				{
					FileData data = new FileData().Read(_Core);
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						Download(data);
					});
					break;
				}
				case (byte) Message.DownloadEnd:
				{
					EndData data = new EndData().Read(_Core);
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						DownloadEnd(data);
					});
					break;
				}
				case (byte) Message.GetADCData:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetADCData));
					break;
				}
				case (byte) Message.GetPWMData:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetPWMData));
					break;
				}
				case (byte) Message.SetPsuParameter:
				{
					// Fields are read in wire order, PSU then parameter then value. Swapping these
					// reads changes what each byte means.
					Psu psu = (Psu) _Core.ReadByte();
					PsuParam param = (PsuParam) _Core.ReadByte();
					ushort value = _Core.ReadUInt16();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						SetPsuParameter(psu, param, value);
					});
					break;
				}
				case (byte) Message.GetPsuParameter:
				{
					Psu psu = (Psu) _Core.ReadByte();
					PsuParam param = (PsuParam) _Core.ReadByte();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						GetPsuParameter(psu, param);
					});
					break;
				}
				case (byte) Message.SetPwmClosedLoop:
				{
					Psu psu = (Psu) _Core.ReadByte();
					bool closed = _Core.ReadBool();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						SetPwmClosedLoop(psu, closed);
					});
					break;
				}
				case (byte) Message.GetPwmClosedLoop:
				{
					Psu psu = (Psu) _Core.ReadByte();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						GetPwmClosedLoop(psu);
					});
					break;
				}
				case (byte) Message.SetPwmDuty:
				{
					Psu psu = (Psu) _Core.ReadByte();
					ushort pwmDuty = _Core.ReadUInt16();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						SetPwmDuty(psu, pwmDuty);
					});
					break;
				}
				case (byte) Message.GetPwmDuty:
				{
					Psu psu = (Psu) _Core.ReadByte();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						GetPwmDuty(psu);
					});
					break;
				}
				case (byte) Message.GetPsuState:
				{
					Psu psu = (Psu) _Core.ReadByte();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						GetPsuState(psu);
					});
					break;
				}
				case (byte) Message.GetPsuFault:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetPsuFault));
					break;
				}
				case (byte) Message.SetPortParameter:
				{
					Port port = (Port) _Core.ReadByte();
					PortParam param = (PortParam) _Core.ReadByte();
					ushort value = _Core.ReadUInt16();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						SetPortParameter(port, param, value);
					});
					break;
				}
				case (byte) Message.GetPortParameter:
				{
					Port port = (Port) _Core.ReadByte();
					PortParam param = (PortParam) _Core.ReadByte();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						GetPortParameter(port, param);
					});
					break;
				}
				case (byte) Message.GetPortState:
				{
					Port port = (Port) _Core.ReadByte();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						GetPortState(port);
					});
					break;
				}
				case (byte) Message.GetPortFault:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetPortFault));
					break;
				}
				case (byte) Message.GetAdcScaleFactor:
				{
					AdcType type = (AdcType) _Core.ReadByte();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						GetAdcScaleFactor(type);
					});
					break;
				}
				case (byte) Message.SetAdcScaleFactor:
				{
					AdcType type = (AdcType) _Core.ReadByte();
					AdcScaling scaling = new AdcScaling().Read(_Core);
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						SetAdcScaleFactor(type, scaling);
					});
					break;
				}
				case (byte) Message.GetAdcSpeedSetting:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetAdcSpeedSetting));
					break;
				}
				case (byte) Message.SetAdcSpeedSetting:
				{
					AdcSpeedSetting setting = new AdcSpeedSetting().Read(_Core);
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						SetAdcSpeedSetting(setting);
					});
					break;
				}
				case (byte) Message.GetAdcAveraging:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetAdcAveraging));
					break;
				}
				case (byte) Message.SetAdcAveraging:
				{
					ushort value = _Core.ReadUInt16();
					ThreadPool.QueueUserWorkItem((object b) =>
					{
						SetAdcAveraging(value);
					});
					break;
				}
				case (byte) Message.GetAdcTimeTaken:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetAdcTimeTaken));
					break;
				}
				case (byte) Message.WriteConfigData:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(WriteConfigData));
					break;
				}
				case (byte) Message.GetConfigVersion:
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(GetConfigVersion));
					break;
				}
			}
			// This is also reached for message codes that no case matches, so an unknown request
			// produces no reply and no handler call.
			_Core.ReadMessageEnd();
		}

		/// <summary>
		/// Handle Closed events from the Core.
		/// </summary>
		/// <param name="sender">Sender of the events/</param>
		/// <param name="e">Event parameters.</param>
		private void _Core_Closed(object sender, ClosedEventArgs e)
		{
			// The delegate is copied to a local first, so an unsubscribe on another thread between
			// the null check and the call cannot cause a null invocation.
			EventHandler<ClosedEventArgs> ar = Closed;
			if (ar != null)
			{
				ar(this, e);
			}
		}

		/// <summary>
		/// Perform a Poll using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void Poll(Object b)
		{
			// These wrappers exist only to match WaitCallback. The state argument is always null
			// when queued from the dispatcher.
			Poll();
		}

		/// <summary>
		/// Perform a GetPartNumber using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetPartNumber(Object b)
		{
			GetPartNumber();
		}

		/// <summary>
		/// Perform a GetSerialNumber using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetSerialNumber(Object b)
		{
			GetSerialNumber();
		}

		/// <summary>
		/// Perform a GetPDUOnTime using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetPDUOnTime(Object b)
		{
			GetPDUOnTime();
		}

		/// <summary>
		/// Perform a GetFanOnTime using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetFanOnTime(Object b)
		{
			GetFanOnTime();
		}

		/// <summary>
		/// Perform a GetOperatingMode using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetOperatingMode(Object b)
		{
			GetOperatingMode();
		}

		/// <summary>
		/// Perform a GetADCData using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetADCData(Object b)
		{
			GetADCData();
		}

		/// <summary>
		/// Perform a GetPWMData using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetPWMData(Object b)
		{
			GetPWMData();
		}

		/// <summary>
		/// Perform a GetPsuFault using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetPsuFault(Object b)
		{
			GetPsuFault();
		}

		/// <summary>
		/// Perform a GetPortFault using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetPortFault(Object b)
		{
			GetPortFault();
		}

		/// <summary>
		/// Perform a GetAdcSpeedSetting using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetAdcSpeedSetting(Object b)
		{
			GetAdcSpeedSetting();
		}
		
		/// <summary>
		/// Perform a GetAdcAveraging using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetAdcAveraging(Object b)
		{
			GetAdcAveraging();
		}
		
		/// <summary>
		/// Perform a GetAdcTimeTaken using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetAdcTimeTaken(Object b)
		{
			GetAdcTimeTaken();
		}

		/// <summary>
		/// Perform a WriteConfigData using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void WriteConfigData(Object b)
		{
			WriteConfigData();
		}

		/// <summary>
		/// Perform a GetConfigVersion using a pool thread.
		/// </summary>
		/// <param name="b">Unused.</param>
		private void GetConfigVersion(Object b)
		{
			GetConfigVersion();
		}
		/// <summary>
		/// Triggers when the port is closed
		/// </summary>
		public event EventHandler<ClosedEventArgs> Closed;
	}
}
