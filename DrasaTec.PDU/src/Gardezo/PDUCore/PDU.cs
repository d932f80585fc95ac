/*
 * Gives access to a power distribution unit: PDUPort presents one output port, PDU forwards every
 * request to a single Client, and MonoSerialStream carries bytes over a serial line. A PDUPort
 * reads every PortParam from the device when it is built and keeps most of them in private fields.
 * Its setters write to both the field and the device, while Current, Voltage, State, Alarms and
 * TargetCurrent_mA go to the device on every read. In MonoSerialStream, Open starts a background
 * thread that copies incoming serial bytes into a ring buffer, and Read takes bytes out of that
 * buffer under the same lock.
 */
using System;
using System.Threading;
using Mirotix.Platform;
using DrasaTec.PDU_1;

namespace Gardezo.PDUCore
{
	/// <summary>
	/// One port of a PDU, tied for its whole life to the PDU instance and Port value given to the
	/// constructor.
	/// </summary>
	public class PDUPort
	{
		/// <summary>
		/// Seven of these flags come from the port's bit mask in PDUInfo.PortAlarms and the last
		/// three come from the port state, so at most one of the last three is set.
		/// </summary>
		public struct AlarmState
		{
			public bool CurrentHigh;
			public bool CurrentLow;
			public bool VoltageLow;
			public bool TargetLow;
			public bool TargetHigh;
			public bool VoltageOn;
			public bool TargetShortCircuit;
			public bool OverCurrent;
			public bool ShortCircuit;
			public bool UnderVoltage;
		}

		/// <summary>
		/// State is read once, but every test below reads m_pdu.Info again, and each read calls
		/// Poll and builds a new PDUInfo. A single call therefore makes seven polls plus one state
		/// query. For example, a mask with the currentHigh and shortCircuit bits set gives
		/// CurrentHigh and TargetShortCircuit; the state-based ShortCircuit flag is separate from
		/// that bit.
		/// </summary>
		private AlarmState GetAlarms ()
		{
			PortStates state = State;
			AlarmState alarmState = new AlarmState ();
			if ((m_pdu.Info.PortAlarms [(byte)(m_port)] & (byte)PortAlarms.currentHigh) != 0)
				alarmState.CurrentHigh = true;
			if ((m_pdu.Info.PortAlarms [(byte)(m_port)] & (byte)PortAlarms.currentLow) != 0)
				alarmState.CurrentLow = true;
			if ((m_pdu.Info.PortAlarms [(byte)(m_port)] & (byte)PortAlarms.voltageLow) != 0)
				alarmState.VoltageLow = true;
			if ((m_pdu.Info.PortAlarms [(byte)(m_port)] & (byte)PortAlarms.targetLow) != 0)
				alarmState.TargetLow = true;
			if ((m_pdu.Info.PortAlarms [(byte)(m_port)] & (byte)PortAlarms.targetHigh) != 0)
				alarmState.TargetHigh = true;
			if ((m_pdu.Info.PortAlarms [(byte)(m_port)] & (byte)PortAlarms.voltageOn) != 0)
				alarmState.VoltageOn = true;
			if ((m_pdu.Info.PortAlarms [(byte)(m_port)] & (byte)PortAlarms.shortCircuit) != 0)
				alarmState.TargetShortCircuit = true;
			// The else chain maps exactly one PortStates value to one flag; any other state leaves
			// all three false.
			if (state == PortStates.OverCurrent)
				alarmState.OverCurrent = true;
			else if (state == PortStates.ShortCircuit)
				alarmState.ShortCircuit = true;
			else if (state == PortStates.UnderVoltage)
				alarmState.UnderVoltage = true;
			return alarmState;
		}
            
		/// <summary>
		/// Not cached: every read builds a new AlarmState from fresh device queries.
		/// </summary>
		public AlarmState Alarms { get { return GetAlarms (); } }

		/// <summary>
		/// Each read fetches the whole ADC array through GetADCValues and returns only this port's
		/// current channel. A Port value outside Port1 to Port6 throws a plain Exception.
		/// </summary>
		public short Current {
			get { 
				switch (m_port) {
				case Port.Port1:
					return m_pdu.GetADCValues () [(int)ADCValues.Port1Cur];
				case Port.Port2:
					return m_pdu.GetADCValues () [(int)ADCValues.Port2Cur];
				case Port.Port3:
					return m_pdu.GetADCValues () [(int)ADCValues.Port3Cur];
				case Port.Port4:
					return m_pdu.GetADCValues () [(int)ADCValues.Port4Cur];
				case Port.Port5:
					return m_pdu.GetADCValues () [(int)ADCValues.Port5Cur];
				case Port.Port6:
					return m_pdu.GetADCValues () [(int)ADCValues.Port6Cur];
				default:
					throw new Exception ("Invalid port");
				}
			}
		}

		/// <summary>
		/// Same lookup as Current, using the voltage channel of the port from the ADCValues index.
		/// </summary>
		public short Voltage {
			get {
				switch (m_port) {
				case Port.Port1:
					return m_pdu.GetADCValues () [(int)ADCValues.Port1Volt];
				case Port.Port2:
					return m_pdu.GetADCValues () [(int)ADCValues.Port2Volt];
				case Port.Port3:
					return m_pdu.GetADCValues () [(int)ADCValues.Port3Volt];
				case Port.Port4:
					return m_pdu.GetADCValues () [(int)ADCValues.Port4Volt];
				case Port.Port5:
					return m_pdu.GetADCValues () [(int)ADCValues.Port5Volt];
				case Port.Port6:
					return m_pdu.GetADCValues () [(int)ADCValues.Port6Volt];
				default:
					throw new Exception ("Invalid port");
				}
			}
		}

		/// <summary>
		/// Cached copies of the device parameters, filled by RefreshFromPDU from the constructor.
		/// Their getters never touch the device, so a change made on the device by other means
		/// shows up only after RefreshFromPDU is called for that parameter.
		/// </summary>
		private ushort m_noLoadCurrent_mA;
		private ushort m_shutdownCurrent_mA;
		private ushort m_minLearnableCurrent_mA;
		private ushort m_maxLearnableCurrent_mA;
		private ushort m_custMinLearnCurrent_mA;
		private ushort m_custMaxLearnCurrent_mA;
		private ushort m_windowHalfWidth_mA;
		private ushort m_windowHysterisis_mA;
		private ushort m_voltageOkThreshold_mV;
		private ushort m_shutdownVoltage_mV;
		private ushort m_disabledVoltage_mV;
		private ushort m_alarmOnDelay_ms;
		private ushort m_alarmOffDelay_ms;
		private ushort m_overcurrentRetries;
		private ushort m_overcurrentTimeout_s;
		private ushort m_shortCircuitRetries;
		private ushort m_shortCircuitTimeout_s;
		private ushort m_underVoltageRetries;
		private ushort m_underVoltageTimeout_s;

		/// <summary>
		/// Unlike the properties below, this one has no cached field, so every get and set is a
		/// device call.
		/// </summary>
		public ushort TargetCurrent_mA {
			get { return m_pdu.GetPortParamater (m_port, PortParam.TargetCurrent_mA); }
			set { m_pdu.SetPortParamater (m_port, PortParam.TargetCurrent_mA, value); }
	
		}

		public ushort NoLoadCurrent_mA {
			get { return m_noLoadCurrent_mA; }
			// The field is assigned before the device write; any exception from SetPortParamater
			// reaches the caller after the field has already changed.
			set { 
				m_noLoadCurrent_mA = value;
				m_pdu.SetPortParamater (m_port, PortParam.NoLoadCurrent_mA, value);
			}
		}

		public ushort ShutdownCurrent_mA {
			get { return m_shutdownCurrent_mA; }
			set { 
				m_shutdownCurrent_mA = value;
				m_pdu.SetPortParamater (m_port, PortParam.ShutdownCurrent_mA, value);

			}
		}

		/// <summary>
		/// The set and get accessors follow the same cache-then-device pattern as NoLoadCurrent_mA,
		/// whatever their order in the source.
		/// </summary>
		public ushort MinLearnableCurrent_mA {
			set { 
				m_minLearnableCurrent_mA = value;
				m_pdu.SetPortParamater (m_port, PortParam.MinLearnableCurrent_mA, value);
			}
			get{ return m_minLearnableCurrent_mA; }
		}

		public ushort MaxLearnableCurrent_mA {
			set { 
				m_maxLearnableCurrent_mA = value;
				m_pdu.SetPortParamater (m_port, PortParam.MaxLearnableCurrent_mA, value);
			}
			get{ return m_maxLearnableCurrent_mA; }
		}

		public ushort CustMinLearnCurrent_mA {
			set { 
				m_custMinLearnCurrent_mA = value;
				m_pdu.SetPortParamater (m_port, PortParam.CustMinLearnCurrent_mA, value);
			}
			get{ return m_custMinLearnCurrent_mA; }
		}

		public ushort CustMaxLearnCurrent_mA {
			set { 
				m_custMaxLearnCurrent_mA = value;
				m_pdu.SetPortParamater (m_port, PortParam.CustMaxLearnCurrent_mA, value);
			}
			get{ return m_custMaxLearnCurrent_mA; }
		}

		public ushort WindowHalfWidth_mA {
			get { return m_windowHalfWidth_mA; }
			set { 
				m_windowHalfWidth_mA = value;
				m_pdu.SetPortParamater (m_port, PortParam.WindowHalfWidth_mA, value);
			}
		}

		public ushort WindowHysterisis_mA {
			get { return m_windowHysterisis_mA; }
			set { 
				m_windowHysterisis_mA = value;
				m_pdu.SetPortParamater (m_port, PortParam.WindowHysterisis_mA, value);
			}
		}

		public ushort VoltageOkThreshold_mV {
			get { return m_voltageOkThreshold_mV; }
			set { 
				m_voltageOkThreshold_mV = value;
				m_pdu.SetPortParamater (m_port, PortParam.VoltageOkThreshold_mV, value);
			}
		}

		public ushort ShutdownVoltage_mV {
			get { return m_shutdownVoltage_mV; }
			set { 
				m_shutdownVoltage_mV = value;
				m_pdu.SetPortParamater (m_port, PortParam.ShutdownVoltage_mV, value);

			}
		}

		public ushort DisabledVoltage_mV {
			get { return m_disabledVoltage_mV; }
			set { 
				m_disabledVoltage_mV = value;
				m_pdu.SetPortParamater (m_port, PortParam.DisabledVoltage_mV, value);

			}
		}

		public ushort AlarmOnDelay_ms {
			get { return m_alarmOnDelay_ms; }
			set { 
				m_alarmOnDelay_ms = value;
				m_pdu.SetPortParamater (m_port, PortParam.AlarmOnDelay_ms, value);
			}
		}

		public ushort AlarmOffDelay_ms {
			get { return m_alarmOffDelay_ms; }
			set { 
				m_alarmOffDelay_ms = value;
				m_pdu.SetPortParamater (m_port, PortParam.AlarmOffDelay_ms, value);
			}
		}

		/// <summary>
		/// The retry and timeout pairs for over-current, short circuit and under-voltage are all
		/// passed through unchanged as ushort values.
		/// </summary>
		public ushort OvercurrentRetries {
			get { return m_overcurrentRetries; }
			set { 
				m_overcurrentRetries = value;
				m_pdu.SetPortParamater (m_port, PortParam.OvercurrentRetries, value);				
			}
		}

		public ushort OvercurrentTimeout_s {
			get { return m_overcurrentTimeout_s; }
			set { 
				m_overcurrentTimeout_s = value;
				m_pdu.SetPortParamater (m_port, PortParam.OvercurrentTimeout_s, value);			
			}
		}

		public ushort ShortCircuitRetries {
			get { return m_shortCircuitRetries; }
			set { 
				m_shortCircuitRetries = value;
				m_pdu.SetPortParamater (m_port, PortParam.ShortCircuitRetries, value);				

			}
		}

		public ushort ShortCircuitTimeout_s {
			get { return m_shortCircuitTimeout_s; }
			set { 
				m_shortCircuitTimeout_s = value;
				m_pdu.SetPortParamater (m_port, PortParam.ShortCircuitTimeout_s, value);		

			}
		}

		public ushort UnderVoltageRetries {
			get { return m_underVoltageRetries; }
			set { 
				m_underVoltageRetries = value;
				m_pdu.SetPortParamater (m_port, PortParam.UnderVoltageRetries, value);	
			}
		}

		public ushort UnderVoltageTimeout_s {
			get { return m_underVoltageTimeout_s; }
			set { 
				m_underVoltageTimeout_s = value;
				m_pdu.SetPortParamater (m_port, PortParam.UnderVoltageTimeout_s, value);

			}
		}

		/// <summary>
		/// Both are assigned only in the constructor and never checked for null.
		/// </summary>
		private PDU m_pdu;
		private Port m_port;

		/// <summary>
		/// Queried from the device on every access; GetAlarms relies on this to fill its last three
		/// flags.
		/// </summary>
		public PortStates State {	        
			get {
				return m_pdu.GetPortState (m_port);
			}
		}

		/// <summary>
		/// Construction makes one GetPortParamater device call for each PortParam member, so the
		/// PDU must already be able to answer.
		/// </summary>
		public PDUPort (PDU pduInstance, Port port)
		{
			m_pdu = pduInstance;
			m_port = port;

			foreach (PortParam param in Enum.GetValues(typeof(PortParam)))
			{		            
				RefreshFromPDU (param);
			}
		}

		/// <summary>
		/// The device value is always read first. Members without a case here, such as
		/// TargetCurrent_mA, are read and then discarded, and their value is not kept.
		/// </summary>
		public void RefreshFromPDU (PortParam portParam)
		{
			ushort value = m_pdu.GetPortParamater (m_port, portParam);
 	        switch (portParam)
		{
                case PortParam.NoLoadCurrent_mA:
                    m_noLoadCurrent_mA = value;
                    break;
                case PortParam.ShutdownCurrent_mA:
                    m_shutdownCurrent_mA = value;
                    break;
                case PortParam.MinLearnableCurrent_mA:
                    m_minLearnableCurrent_mA = value;
                    break;
                case PortParam.MaxLearnableCurrent_mA:
                    m_maxLearnableCurrent_mA = value;
                    break;
                case PortParam.CustMinLearnCurrent_mA:
                    m_custMinLearnCurrent_mA = value;
                    break;
                case PortParam.CustMaxLearnCurrent_mA:
                    m_custMaxLearnCurrent_mA = value;
                    break;
                case PortParam.WindowHalfWidth_mA:
                    m_windowHalfWidth_mA = value;
                    break;
                case PortParam.WindowHysterisis_mA:
                    m_windowHysterisis_mA = value;
                    break;
                case PortParam.VoltageOkThreshold_mV:
                    m_voltageOkThreshold_mV = value;
                    break;
                case PortParam.ShutdownVoltage_mV:
                    m_shutdownVoltage_mV = value;
                    break;
                case PortParam.DisabledVoltage_mV:
                    m_disabledVoltage_mV = value;
                    break;
                case PortParam.AlarmOnDelay_ms:
                    m_alarmOnDelay_ms = value;
                    break;
                case PortParam.AlarmOffDelay_ms:
                    m_alarmOffDelay_ms = value;
                    break;
                case PortParam.OvercurrentRetries:
                    m_overcurrentRetries = value;
                    break;
                case PortParam.OvercurrentTimeout_s:
                    m_overcurrentTimeout_s = value;
                    break;
                case PortParam.ShortCircuitRetries:
                    m_shortCircuitRetries = value;
                    break;
                case PortParam.ShortCircuitTimeout_s:
                    m_shortCircuitTimeout_s = value;
                    break;
                case PortParam.UnderVoltageRetries:
                    m_underVoltageRetries = value;
                    break;
                case PortParam.UnderVoltageTimeout_s:
                    m_underVoltageTimeout_s = value;
                    break;

            }
 	    }
	}
}

namespace Gardezo.PDUCore
{
	/// <summary>
	/// A PDU reached through one DrasaTec.PDU_1.Client: the calls its ports and supplies make.
	/// </summary>
	public class PDU
	{
		public delegate void DeviceDetectionHandler (object sender, System.Collections.Generic.List<string> devices);
		public delegate void COMDetectionHandler (PDU sender, System.Collections.Generic.List<string> devices);
		public delegate void OpenedHandler (object sender, string remoteVersion);
		public delegate void ClosedHandler (object sender, string message, Exception e);
		public delegate void ErrorHandler (PDU sender, string message, Exception e);
		public delegate void ProgressHandler (object sender, double progress);

		/// <summary>
		/// Each PDU owns one Client, and every method below forwards to it with no extra logic or
		/// caching.
		/// </summary>
		protected Client m_client = new Client ();

		/// <summary>
		/// Polls the PDU for its readiness and alarms.
		/// </summary>
		public PDUInfo Info {
			// Each access calls Poll and wraps the result in a new PDUInfo, so two reads can
			// disagree.
			get { return new PDUInfo (m_client.Poll ()); }
		}

		/// <summary>
		/// All ADC channels, indexed by ADCValues.
		/// </summary>
		public short[] GetADCValues ()
		{
			// PDUPort indexes the returned array with ADCValues members, so its order must match
			// that enum.
			return m_client.GetADCData ();
		}

		public ushort GetPortParamater (Port port, PortParam param)
		{
			return m_client.GetPortParameter (port, param);
		}

		public void SetPortParamater (Port port, PortParam param, ushort value)
		{
			m_client.SetPortParameter (port, param, value);
		}

		public PortStates GetPortState (Port port)
		{
			return m_client.GetPortState (port);
		}

		/// <summary>
		/// Power-supply calls mirror the port calls: a parameter get and set, plus a state query.
		/// </summary>
		public ushort GetPsuParamater (Psu psu, PsuParam param)
		{
			return m_client.GetPsuParameter (psu, param);
		}

		public void SetPsuParamater (Psu psu, PsuParam param, ushort value)
		{
			m_client.SetPsuParameter (psu, param, value);
		}

		public PsuStates GetPsuState (Psu psu)
		{
			return m_client.GetPsuState (psu);
		}

		/// <summary>
		/// The PWM closed-loop flag and the duty value are passed straight to the client for the
		/// given supply.
		/// </summary>
		public bool GetPwmClosedLoop (Psu psu)
		{
			return m_client.GetPwmClosedLoop (psu);
		}

		public void SetPwmClosedLoop (Psu psu, bool closed)
		{
			m_client.SetPwmClosedLoop (psu, closed);
		}

		public ushort GetPwmDuty (Psu psu)
		{
			return m_client.GetPwmDuty (psu);
		}

		public void SetPwmDuty (Psu psu, ushort pwmDuty)
		{
			m_client.SetPwmDuty (psu, pwmDuty);
		}
	}
}

namespace DrasaTec.PDU_1
{
    /// <summary>
    /// A serial-port Stream. A background thread keeps a ring buffer filled, so Read returns
    /// buffered bytes and does not wait for the line.
    /// </summary>
    internal class MonoSerialStream : Stream
	{
		/// <summary>
		/// The port is only set up here, as 8 data bits, no parity, one stop bit and no handshake,
		/// with RTS and DTR raised. Opening happens later in Open.
		/// </summary>
		public MonoSerialStream (ConnectionParameters connectionParameters, Logger logger)
		{
			m_logger = logger;

			String portName = connectionParameters.GetString ("PortName", false, null);
			// BaudRate is read with true and 9600 passed to GetInt32, while PortName is read with
			// false and null.
			int baudRate = connectionParameters.GetInt32 ("BaudRate", true, 9600);

			m_serialPort = new System.IO.Ports.SerialPort (portName, baudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
			m_serialPort.Handshake = System.IO.Ports.Handshake.None;
			m_serialPort.RtsEnable = true;
			m_serialPort.DtrEnable = true;
			// This 300 ms limit bounds a blocked read in Poll, so the loop can check IsOpen again;
			// Poll ignores the TimeoutException it raises.
			m_serialPort.ReadTimeout = 300;
			m_serialPort.ErrorReceived += new System.IO.Ports.SerialErrorReceivedEventHandler (SerialPort_ErrorReceived);
		}

		/// <summary>
		/// On a serial line, accepting a connection is the same as opening the port.
		/// </summary>
		public override void Accept ()
		{
			Open ();
		}

		public override void Open ()
		{
			m_serialPort.Open ();
			// The read thread is started only after the port opens; Poll exits immediately if
			// IsOpen is false. A Thread object can be started once, so each Open makes its own.
			m_readThread = new System.Threading.Thread (new System.Threading.ThreadStart (Poll));
			m_readThread.Name = "MonoSerialStreamThread";
			m_readThread.Start ();
		}

		public override bool IsOpen ()
		{
			return m_serialPort.IsOpen;
		}

		/// <summary>
		/// Closing the port makes IsOpen false, which ends Poll's loop, and Join then waits for the
		/// thread to exit. If the port is not open, nothing happens.
		/// </summary>
		public override void Close ()
		{
			if (m_serialPort.IsOpen)
			{				
				m_serialPort.Close ();

				m_readThread.Join ();
			}
		}

		/// <summary>
		/// Returns whatever the ring buffer's ReadTo yields at that moment. Any exception is logged
		/// and turned into a return of 0.
		/// </summary>
		public override int Read (byte[] buffer, int offset, int count)
		{
			try
			{
				lock (m_readBuffer)
				{                 
					return m_readBuffer.ReadTo (buffer, offset, count); 
				}               
			}
			catch (Exception e)
			{
				Log ("Read Exception: {0}", e.ToString ());
			}

			return 0;
		}

		/// <summary>
		/// Writes straight to the port on the caller's thread. Failures are logged and not passed
		/// to the caller.
		/// </summary>
		public override void Write (byte[] buffer, int offset, int count)
		{
			try
			{
				m_serialPort.Write (buffer, offset, count);
			}
			catch (Exception e)
			{
				Log ("Write Exception: {0}", e.ToString ());
			}
		}

		/// <summary>
		/// The poll thread function
		/// </summary>
		void Poll ()
		{
			// The scratch buffer is sized from ReadBufferSize and is used for every read this
			// thread makes.
			byte[] buffer = new byte [m_serialPort.ReadBufferSize];

			lock (m_readBuffer)
			{
				// Clears any bytes left in the ring buffer from an earlier open, before new data
				// arrives.
				m_readBuffer.Flush ();
			}

			while (m_serialPort.IsOpen)
			{
				try
				{
					// Asks for exactly the BytesToRead count, so when nothing is waiting the
					// amount is 0 and the loop simply comes round again.
					int amount = m_serialPort.Read (buffer, 0, m_serialPort.BytesToRead);

					if (amount > 0)
					{
						lock (m_readBuffer)
						{
							m_readBuffer.WriteFrom (buffer, 0, amount);
						}

                                  // Raised outside the lock and only after the bytes are stored,
                                  // so a handler that calls Read can see them.
                                  OnDataReceived (EventArgs.Empty);
					}
				}
				catch (TimeoutException)
				{ }
				catch (InvalidOperationException)
				{ }
				catch (Exception e)
				{
					Log ("Poll Exception: {0}", e.ToString ());
				}
			}
		}

		/// <summary>
		/// Serial error events are only logged; they do not close the port or stop the read thread.
		/// </summary>
		void SerialPort_ErrorReceived (object sender, System.IO.Ports.SerialErrorReceivedEventArgs e)
		{
			Log ("Serial Error: {0}", e.EventType);
		}

		/// <summary>
		/// Adds the SerialStream: prefix to the format. With no logger, the message is dropped.
		/// </summary>
		private void Log (string format, params object[] args)
		{
			if (m_logger != null)
				m_logger.Log ("SerialStream:" + format, args);
		}

	    private Logger m_logger;
		private System.IO.Ports.SerialPort m_serialPort;
		private System.Threading.Thread m_readThread;
		/// <summary>
		/// Shared by the Poll thread and callers of Read. Every access is locked on this object,
		/// which the field initialiser creates so the lock target is never null.
		/// </summary>
		private RingBuffer<byte> m_readBuffer = new RingBuffer<byte> ();
	}
}
