/*
 * Sends requests to a device over a byte stream chosen by a connection string and waits for each
 * matching reply. Every request method takes _Lock, throws any pending error, stores the expected
 * reply opcode in _ResponseID, writes the request through Core and blocks on _Event. Either
 * _Core_MessageReceived or _Core_Closed then releases it, after storing any error in _Exception. A
 * second error check follows, and the caller reads the reply payload from Core on its own thread.
 * Open must succeed before any request: _Closed starts true, so CheckForErrors throws before
 * _Core, still null, is touched.
 */
using System;
using System.Text;
using System.Threading;
using System.Reflection;

using Mirotix.Platform;


namespace DrasaTec.PDU_1
{
	public class Client
	{
		public delegate void CommandEventHandler(String name, int count, int idleTime_ms, int waitTime_ms, int runTime_ms, String exception);

		/// <summary>
		/// Raised from _Core_Closed through OnClosed, after any request waiting on _Event has been
		/// released.
		/// </summary>
		public event EventHandler<ClosedEventArgs> Closed;
		public event CommandEventHandler Command;

        /// <summary>
        /// Combines a fixed prefix with the version of the assembly that contains this class.
        /// </summary>
        public readonly VersionInfo VersionInfo = new VersionInfo("2;PDU;1;" + Assembly.GetExecutingAssembly().GetName().Version.ToString());

		private Core _Core;

		private Object _Lock = new Object();
		private AutoResetEvent _Event = new AutoResetEvent(false);

		/// <summary>
		/// Opcode of the reply the current request is waiting for; -1 means none is pending. Both
		/// receive handlers reset it to -1 before signalling _Event.
		/// </summary>
		private int			_ResponseID;
		/// <summary>
		/// Starts true so requests made before Open fail in CheckForErrors; Open sets it from the
		/// Core's real state.
		/// </summary>
		private bool			_Closed;
		/// <summary>
		/// Error captured on the receive path and handed to the requesting thread; CheckForErrors
		/// throws it once and clears it.
		/// </summary>
		private Exception _Exception;
		/// <summary>
		/// Used when the parameterless constructor is called; the other constructor replaces it.
		/// </summary>
		Logger _Logger = new Logger(null, true);

        /// <summary>
        /// Chains to the parameterless constructor first, so the initial state is set before the
        /// logger is swapped in.
        /// </summary>
        public Client(Logger logger) : this() {
            _Logger = logger;
        }


		public Client()
		{
			_ResponseID = -1;
			_Closed = true;
			_Exception = null;
		}

		/// <summary>
		/// Picks a stream from the "Stream" key, wraps it in a Link and a Core, and hooks both Core
		/// events before opening, so a close or message arriving during Open is seen. Returns the
		/// version info reported by Core.Open.
		/// </summary>
		public virtual VersionInfo Open(string connectionString)
		{
			var cp = new ConnectionParameters(connectionString);

			String type = cp.GetString("Stream", false, null);
			bool debugInfo = cp.GetBoolean("Debug", true, false);

			Stream stream = null;
			// The type checks are separate ifs using case-sensitive Equals; a missing type never
			// matches and falls through to the exception below.
			if ("serial".Equals(type))
            {
                // Under Mono a different serial stream class is used with the same parameters.
                if (SystemUtilities.IsMono())
                {
                    stream = new MonoSerialStream(cp, debugInfo ? _Logger : null);
                } else
                {
				    stream = new SerialStream(cp, debugInfo ? _Logger : null);
                }
			}
			if ("pdp".Equals(type))
            {
				stream = new PDPStream(cp, debugInfo ? _Logger : null);
			}
			if ("ftusb".Equals(type))
			{
				// This stream gets no logger, so the Debug flag has no effect on it; the Link
				// below still gets one.
				stream = new FTUSBStream(cp);
			}
			if (stream == null)
			{
				// Thrown before any Core exists, so a bad type leaves the client exactly as it
				// was.
				throw new ArgumentException(string.Format("Unknown stream type '{0}'.", type), "connectionString");
			}
			
			_Core = new Core(new Link(stream, debugInfo ? _Logger : null));
			_Core.Closed += _Core_Closed;
			_Core.MessageReceived += _Core_MessageReceived;

            VersionInfo v;

            lock (_Lock)
			{
				// Clears any leftover signal so the next WaitOne blocks until a fresh reply or
				// closure.
				_Event.Reset();

				// Set before opening so a close during Open can flip it back to true through
				// _Core_Closed.
				_Closed = false;
				_Exception = null;

				try
                {
					v = _Core.Open();
				}
				finally
                {
					// Runs even if Open throws, keeping _Closed in line with the Core; in that
					// case the exception propagates and CheckForErrors is skipped.
					_Closed = !_Core.IsOpen();
				}

				// Throws an error a handler stored while Open was running, such as a close
				// reported during the handshake.
				CheckForErrors();
            }

            return v;
		}

		public bool IsOpen()
		{
			// Null check covers calls made before Open.
			return _Core != null && _Core.IsOpen();
		}

		public virtual void Close()
		{
			// Does nothing if Open was never called; Terminate below behaves the same way.
			if (_Core != null)
			{
				_Core.Close();
			}
		}

		public virtual void Terminate(string message)
		{
			if (_Core != null)
			{
				_Core.Terminate(message);
			}
		}


		public virtual void IssueReset()
		{
			lock (_Lock)
			{
				// Throws, and clears, any error left from an earlier exchange or an unsolicited
				// message before anything is sent.
				CheckForErrors();

				// Set before the request is written because the reply handler may run as soon as
				// the bytes leave, and it compares against this value.
				_ResponseID = (byte)Message.IssueResetReturn;
				_Core.WriteMessageBegin((byte)Message.IssueReset);

				_Core.WriteMessageEnd();

				// Waits with no timeout; only a received message or a closed connection ends the
				// wait.
				_Event.WaitOne();
				// Throws if the reply was a device exception, carried the wrong opcode, or the
				// connection closed while waiting.
				CheckForErrors();
			}
		}


		public virtual Info Poll()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.PollReturn;
				_Core.WriteMessageBegin((byte)Message.Poll);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                // The handler consumed only the opcode, so the payload is read here, still under
                // the lock, before another request can start a new message.
                return new Info().Read(_Core);
			}
		}


		public virtual void SetPartNumber(string pnum)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.SetPartNumberReturn;
				_Core.WriteMessageBegin((byte)Message.SetPartNumber);

	// Encoding.ASCII replaces characters outside ASCII with '?'.
	byte[] pnumarr = Encoding.ASCII.GetBytes(pnum);

	// Allows up to 15 bytes plus the terminator; "ABC" goes out as 'A','B','C',0, four bytes in
	// all.
	if (pnumarr.Length > 15)
	{
		throw new Exception(String.Format("Sent string length of {0} for pnum exceeds maximum size of 15", pnumarr.Length));
	}

	for (int pnumi = 0; pnumi < pnumarr.Length; pnumi++)
	{
		_Core.WriteByte(pnumarr[pnumi]);
	}
	// Zero terminator, written even for an empty part number, which sends a single 0.
	_Core.WriteByte(0);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual string GetPartNumber()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetPartNumberReturn;
				_Core.WriteMessageBegin((byte)Message.GetPartNumber);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

	// One byte beyond the 15-character maximum holds the terminator. Example: bytes 'A','B','C',0
	// stop the loop with length = 3.
	byte[] buffer = new byte[15 + 1];
	int length = 0;
	while ((length < buffer.Length) && ((buffer[length] = _Core.ReadByte()) != 0))
	{
		length++;
	}

	// Only 16 non-zero bytes with no terminator leave length at 16; all 16 have already been read
	// from the message.
	if (length == buffer.Length)
	{
		throw new Exception("Received string length for retVal exceeds maximum size of 15");
	}

                return Encoding.ASCII.GetString(buffer, 0, length);
			}
		}


		public virtual void SetSerialNumber(string snum)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.SetSerialNumberReturn;
				_Core.WriteMessageBegin((byte)Message.SetSerialNumber);

	byte[] snumarr = Encoding.ASCII.GetBytes(snum);

	// Allows up to 12 bytes; a 12-character serial goes out as 13 bytes including the terminator.
	if (snumarr.Length > 12)
	{
		throw new Exception(String.Format("Sent string length of {0} for snum exceeds maximum size of 12", snumarr.Length));
	}

	for (int snumi = 0; snumi < snumarr.Length; snumi++)
	{
		_Core.WriteByte(snumarr[snumi]);
	}
	_Core.WriteByte(0);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual string GetSerialNumber()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetSerialNumberReturn;
				_Core.WriteMessageBegin((byte)Message.GetSerialNumber);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

	// Room for 12 characters plus the terminator; 12 characters then 0 give length 12, while 13
	// non-zero bytes reach the limit and throw below.
	byte[] buffer = new byte[12 + 1];
	int length = 0;
	while ((length < buffer.Length) && ((buffer[length] = _Core.ReadByte()) != 0))
	{
		length++;
	}

	if (length == buffer.Length)
	{
		throw new Exception("Received string length for retVal exceeds maximum size of 12");
	}

                return Encoding.ASCII.GetString(buffer, 0, length);
			}
		}


		public virtual void SetCommonParameter(CommonParam param, ushort value)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.SetCommonParameterReturn;
				_Core.WriteMessageBegin((byte)Message.SetCommonParameter);

	// The parameter goes out as one byte followed by the 16-bit value, in whatever byte order Core
	// uses.
	_Core.WriteByte((byte)param);
	_Core.WriteUInt16(value);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual ushort GetCommonParameter(CommonParam param)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetCommonParameterReturn;
				_Core.WriteMessageBegin((byte)Message.GetCommonParameter);

	_Core.WriteByte((byte)param);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return _Core.ReadUInt16();
			}
		}


		public virtual LogTime GetPDUOnTime()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetPDUOnTimeReturn;
				_Core.WriteMessageBegin((byte)Message.GetPDUOnTime);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return new LogTime().Read(_Core);
			}
		}


		public virtual LogTime GetFanOnTime()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetFanOnTimeReturn;
				_Core.WriteMessageBegin((byte)Message.GetFanOnTime);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return new LogTime().Read(_Core);
			}
		}


		public virtual void SetOperatingMode(Modes mode)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.SetOperatingModeReturn;
				_Core.WriteMessageBegin((byte)Message.SetOperatingMode);

	_Core.WriteByte((byte)mode);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual Modes GetOperatingMode()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetOperatingModeReturn;
				_Core.WriteMessageBegin((byte)Message.GetOperatingMode);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                // The byte is cast directly, so a value with no named Modes member is returned as
                // is.
                return (Modes)_Core.ReadByte();
			}
		}


		public virtual void DownloadStart(StartData data)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.DownloadStartReturn;
				_Core.WriteMessageBegin((byte)Message.DownloadStart);

	// The payload layout is whatever data.Write emits; this method only frames it and waits for
	// the acknowledgement.
	data.Write(_Core);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual void Download(FileData data)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.DownloadReturn;
				_Core.WriteMessageBegin((byte)Message.Download);

	data.Write(_Core);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual void DownloadEnd(EndData data)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.DownloadEndReturn;
				_Core.WriteMessageBegin((byte)Message.DownloadEnd);

	data.Write(_Core);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual short[] GetADCData()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetADCDataReturn;
				_Core.WriteMessageBegin((byte)Message.GetADCData);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

	// The count is a single byte, 0 to 255; counts above 16 throw before any element is read. A
	// count of 4 reads four Int16 values.
	short[] retVal = new short[_Core.ReadByte()];

	if (retVal.Length > 16)
	{
		throw new Exception(String.Format("Received array length of {0} for retVal exceeds maximum size of 16", retVal.Length));
	}

	for (int retVali = 0; retVali < retVal.Length; retVali++)
	{
		retVal[retVali] = _Core.ReadInt16();
	}

                return retVal;
			}
		}


		public virtual ushort[] GetPWMData()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetPWMDataReturn;
				_Core.WriteMessageBegin((byte)Message.GetPWMData);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

	// The same length-prefixed layout as GetADCData, here limited to two 16-bit values.
	ushort[] retVal = new ushort[_Core.ReadByte()];

	if (retVal.Length > 2)
	{
		throw new Exception(String.Format("Received array length of {0} for retVal exceeds maximum size of 2", retVal.Length));
	}

	for (int retVali = 0; retVali < retVal.Length; retVali++)
	{
		retVal[retVali] = _Core.ReadUInt16();
	}

                return retVal;
			}
		}


		public virtual void SetPsuParameter(Psu psu, PsuParam param, ushort value)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.SetPsuParameterReturn;
				_Core.WriteMessageBegin((byte)Message.SetPsuParameter);

	// Request layout is psu byte, parameter byte, then the 16-bit value; the matching getter sends
	// the first two only.
	_Core.WriteByte((byte)psu);
	_Core.WriteByte((byte)param);
	_Core.WriteUInt16(value);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual ushort GetPsuParameter(Psu psu, PsuParam param)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetPsuParameterReturn;
				_Core.WriteMessageBegin((byte)Message.GetPsuParameter);

	_Core.WriteByte((byte)psu);
	_Core.WriteByte((byte)param);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return _Core.ReadUInt16();
			}
		}


		public virtual void SetPwmClosedLoop(Psu psu, bool closed)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.SetPwmClosedLoopReturn;
				_Core.WriteMessageBegin((byte)Message.SetPwmClosedLoop);

	_Core.WriteByte((byte)psu);
	// The flag is written by Core.WriteBool after the psu byte; GetPwmClosedLoop reads it back
	// with ReadBool.
	_Core.WriteBool(closed);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual bool GetPwmClosedLoop(Psu psu)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetPwmClosedLoopReturn;
				_Core.WriteMessageBegin((byte)Message.GetPwmClosedLoop);

	_Core.WriteByte((byte)psu);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return _Core.ReadBool();
			}
		}


		public virtual void SetPwmDuty(Psu psu, ushort pwmDuty)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.SetPwmDutyReturn;
				_Core.WriteMessageBegin((byte)Message.SetPwmDuty);

	_Core.WriteByte((byte)psu);
	_Core.WriteUInt16(pwmDuty);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual ushort GetPwmDuty(Psu psu)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetPwmDutyReturn;
				_Core.WriteMessageBegin((byte)Message.GetPwmDuty);

	_Core.WriteByte((byte)psu);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return _Core.ReadUInt16();
			}
		}


		public virtual PsuStates GetPsuState(Psu psu)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetPsuStateReturn;
				_Core.WriteMessageBegin((byte)Message.GetPsuState);

	_Core.WriteByte((byte)psu);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                // Cast without validation, like the other enum replies in this class.
                return (PsuStates)_Core.ReadByte();
			}
		}


		public virtual PsuFault GetPsuFault()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetPsuFaultReturn;
				_Core.WriteMessageBegin((byte)Message.GetPsuFault);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return new PsuFault().Read(_Core);
			}
		}


		public virtual void SetPortParameter(Port port, PortParam param, ushort value)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.SetPortParameterReturn;
				_Core.WriteMessageBegin((byte)Message.SetPortParameter);

	_Core.WriteByte((byte)port);
	_Core.WriteByte((byte)param);
	_Core.WriteUInt16(value);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual ushort GetPortParameter(Port port, PortParam param)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetPortParameterReturn;
				_Core.WriteMessageBegin((byte)Message.GetPortParameter);

	_Core.WriteByte((byte)port);
	_Core.WriteByte((byte)param);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return _Core.ReadUInt16();
			}
		}


		public virtual PortStates GetPortState(Port port)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetPortStateReturn;
				_Core.WriteMessageBegin((byte)Message.GetPortState);

	_Core.WriteByte((byte)port);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return (PortStates)_Core.ReadByte();
			}
		}


		public virtual PortFault GetPortFault()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetPortFaultReturn;
				_Core.WriteMessageBegin((byte)Message.GetPortFault);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return new PortFault().Read(_Core);
			}
		}


		public virtual AdcScaling GetAdcScaleFactor(AdcType type)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetAdcScaleFactorReturn;
				_Core.WriteMessageBegin((byte)Message.GetAdcScaleFactor);

	_Core.WriteByte((byte)type);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return new AdcScaling().Read(_Core);
			}
		}


		public virtual void SetAdcScaleFactor(AdcType type, AdcScaling scaling)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.SetAdcScaleFactorReturn;
				_Core.WriteMessageBegin((byte)Message.SetAdcScaleFactor);

	// The type byte comes first so the device can tell which ADC the scaling payload applies to.
	_Core.WriteByte((byte)type);

	scaling.Write(_Core);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual AdcSpeedSetting GetAdcSpeedSetting()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetAdcSpeedSettingReturn;
				_Core.WriteMessageBegin((byte)Message.GetAdcSpeedSetting);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return new AdcSpeedSetting().Read(_Core);
			}
		}


		public virtual void SetAdcSpeedSetting(AdcSpeedSetting setting)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.SetAdcSpeedSettingReturn;
				_Core.WriteMessageBegin((byte)Message.SetAdcSpeedSetting);

	setting.Write(_Core);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual UInt16 GetAdcAveraging()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetAdcAveragingReturn;
				_Core.WriteMessageBegin((byte)Message.GetAdcAveraging);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return _Core.ReadUInt16();
			}
		}


		public virtual void SetAdcAveraging(UInt16 value)
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.SetAdcAveragingReturn;
				_Core.WriteMessageBegin((byte)Message.SetAdcAveraging);

	_Core.WriteUInt16(value);


				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual ushort GetAdcTimeTaken()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetAdcTimeTakenReturn;
				_Core.WriteMessageBegin((byte)Message.GetAdcTimeTaken);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return _Core.ReadUInt16();
			}
		}


		public virtual void WriteConfigData()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.WriteConfigDataReturn;
				_Core.WriteMessageBegin((byte)Message.WriteConfigData);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}


		public virtual ushort GetConfigVersion()
		{
			lock (_Lock)
			{
				CheckForErrors();

				_ResponseID = (byte)Message.GetConfigVersionReturn;
				_Core.WriteMessageBegin((byte)Message.GetConfigVersion);

				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();

                return _Core.ReadUInt16();
			}
		}




		/// <summary>
		/// Stores a ConnectionException carrying the close message, overwriting any pending error,
		/// then clears the expected opcode and releases any waiting request so it throws instead of
		/// blocking. Runs on the thread Core raises it from, without taking _Lock.
		/// </summary>
		private void _Core_Closed(object sender, ClosedEventArgs e)
		{
			_Closed = true;
			_Exception = new ConnectionException(e.Message);

			_ResponseID = -1;
			_Event.Set();

			OnClosed(e);
		}

		/// <summary>
		/// Reads only the opcode and leaves the payload for the waiting request to read. With a
		/// request pending, a device exception message becomes a DrasaTecException built from the
		/// next byte. With no request pending, _ResponseID is -1, so the arriving opcode is
		/// recorded as unexpected, and the next request's first CheckForErrors throws it.
		/// </summary>
		private void _Core_MessageReceived()
		{
			try
			{
				var opCode = _Core.ReadMessageBegin();

				if (_ResponseID != -1 && opCode == (byte)Message.DrasaTecException)
				{
					_Exception = new DrasaTecException((DrasaTecException.ExceptionType)_Core.ReadByte());
				}
				else if (_ResponseID != opCode)
				{
					_Exception = new Exception(String.Format("Received message id {0}, expecting {1}", opCode, _ResponseID));
				}
			}
			catch (Exception ex)
			{
				// Read failures are stored, not thrown, so the waiting request receives them.
				_Exception = ex;
			}

			// Runs on every path, so a received message always releases the waiting request, even
			// when reading it failed.
			_ResponseID = -1;
			_Event.Set();
		}

		/// <summary>
		/// A stored error takes priority over the closed state and is cleared before it is thrown,
		/// so each error surfaces once. After a close, the first call throws the stored
		/// ConnectionException with the close message and later calls throw "Connection closed".
		/// </summary>
		private void CheckForErrors()
		{
			if (_Exception != null)
			{
				var ex = _Exception;
				_Exception = null;
				throw ex;
			}
			else if (_Closed)
			{
				throw new ConnectionException("Connection closed");
			}
		}

		private void OnClosed(ClosedEventArgs e)
		{
			// Copies the delegate so a handler removed on another thread between the check and the
			// call cannot cause a null invocation.
			var tmp = Closed;
			if (tmp != null)
			{
				tmp(this, e);
			}
		}
	}
}
