/*
 * Represents one power supply of a PDU and routes every call through the owning PDU object with
 * this supply's selector. The 21 tunable parameters are cached: the constructor fills the cache by
 * calling RefreshFromPDU once per PsuParam member, getters return the cached value, and setters
 * update the cache and then send the value to the device. Live readings (state, PWM mode and duty,
 * ADC temperature and voltage) are not cached and query the PDU on every access. Alarms combine
 * the supply's alarm bit byte from the PDU info with its current state code. A cached value
 * catches up with changes made elsewhere only when RefreshFromPDU is called for that parameter.
 */
using System;
using PDU_1 = DrasaTec.PDU_1;

namespace Gardezo.PDUCore
{
    /// <summary>
    /// Encapsulates the functionality of a power supply in a PDU.
    /// </summary>
    public class PDUPowerSupply
    {
        // The local copies of the settings from the PDU.
        private ushort m_target_mV;
        private ushort m_targetTolerance_mV; //!< Voltage closed loop controller target dead zone.
        private ushort m_targetMin_mV;
        private ushort m_targetMax_mV;
        private ushort m_pwmMin;
        private ushort m_pwmMax;
        private ushort m_voltageSwUnder_mV;
        private ushort m_voltageExcessive_mV;
        private ushort m_fanOnTemp_0p1deg;
        private ushort m_fanOffTemp_0p1deg;
        private ushort m_maxTemp_0p1deg;
        private ushort m_shutdownTemp_0p1deg;
        private ushort m_shutdownCurrent_mA;
        private ushort m_alarmOnDelay_ms;
        private ushort m_alarmOffDelay_ms;
        private ushort m_overcurrentRetries;
        private ushort m_overcurrentTimeout_s;
        private ushort m_overVoltageRetries;
        private ushort m_overVoltageTimeout_s;
        private ushort m_underVoltageRetries;
        private ushort m_underVoltageTimeout_s;

        /// <summary>
        /// There is no member for 0, so default(PsuPwmMode) names neither mode; the PwmMode setter
        /// treats it, like Open, as open loop.
        /// </summary>
        public enum PsuPwmMode { Closed = 1, Open = 2 };

        /// <summary>
        /// Encapsulates the alarm states of the power supply.
        /// </summary>
        public struct AlarmState
        {
            /// <summary>
            /// The first three flags come from bits in the PDU's alarm byte and may be set
            /// together. The last four come from the single state code, so at most one of them is
            /// set.
            /// </summary>
            public bool tempHigh;
            public bool voltageHigh;
            public bool voltageLow;
            public bool overCurrent;
            public bool overVoltage;
            public bool underVoltage;
            public bool overTemp;
        }

        /// <summary>
        /// An instance of the PDU that owns this power supply.
        /// </summary>
        private PDU m_pdu;

        /// <summary>
        /// Serves as the index into Info.PsuAlarms, picks the ADC channels, and is passed unchanged
        /// to every PDU call.
        /// </summary>
        private PDU_1.Psu m_psu;

        /// <summary>
        /// Creates a new instance of a PDUPowerSupply object.
        /// </summary>
        /// <param name="pduInstance">An instance of the PDU that owns this power supply.</param>
        /// <param name="psu">Which PSU of the PDU this object corresponds to.</param>
        public PDUPowerSupply(PDU pduInstance, PDU_1.Psu psu)
        {
            // Both fields must be set before the loading loop below, because RefreshFromPDU uses
            // them to address the device. The loop then makes one read per PsuParam member, 21 in
            // all, and any exception from a read escapes the constructor.
            m_pdu = pduInstance;
            m_psu = psu;

            // Load initial settings from the PDU
            foreach (PDU_1.PsuParam p in Enum.GetValues(typeof(PDU_1.PsuParam)))
                RefreshFromPDU(p);
        }

        /// <summary>
        /// The current alarm states of the power supply.
        /// </summary>
        public AlarmState Alarms { get { return GetAlarms(); } }

        /// <summary>
        /// Builds a new struct on every access to Alarms, so the returned value is a snapshot and
        /// does not change afterwards.
        /// </summary>
        private AlarmState GetAlarms()
        {
            AlarmState ret = new AlarmState();

            // State is read once, so all four state checks below see the same device answer.
            PDU_1.PsuStates state = State;

            // Example: an alarm byte of 6 (2|4) sets voltageHigh and voltageLow and leaves
            // tempHigh false.
            if ((m_pdu.Info.PsuAlarms[(int)m_psu] & (int)PDU_1.PsuAlarms.tempHigh) != 0)
            {
                ret.tempHigh = true;
            }

            if ((m_pdu.Info.PsuAlarms[(int)m_psu] & (int)PDU_1.PsuAlarms.voltageHigh) != 0)
            {
                ret.voltageHigh = true;
            }

            if ((m_pdu.Info.PsuAlarms[(int)m_psu] & (int)PDU_1.PsuAlarms.voltageLow) != 0)
            {
                ret.voltageLow = true;
            }

            // Enabled, Disabled and any unnamed code match none of these branches, so all four
            // state flags stay false.
            if (state == PDU_1.PsuStates.OverCurrent)
            {
                ret.overCurrent = true;
            }
            else if (state == PDU_1.PsuStates.OverVoltage)
            {
                ret.overVoltage = true;
            }
            else if (state == PDU_1.PsuStates.UnderVoltage)
            {
                ret.underVoltage = true;
            }
            else if (state == PDU_1.PsuStates.OverTemp)
            {
                ret.overTemp = true;
            }

            return ret;
        }

        /// <summary>
        /// Gets the PWM mode (open or close loop).
        /// </summary>
        public bool PwmClosedLoop
        {
            get
            {
                // Not cached: each get and each set is a separate call to the PDU.
                return this.m_pdu.GetPwmClosedLoop(m_psu);
            }
            set
            {
                this.m_pdu.SetPwmClosedLoop(m_psu, value);
            }
        }

        /// <summary>
        /// Gets the set PWM duty cycle.
        /// </summary>
        public ushort PwmDuty
        {
            get
            {
                return this.m_pdu.GetPwmDuty(m_psu);
            }
            set
            {
                // The duty value is passed through unchanged; it is not compared with PwmMin or
                // PwmMax here.
                this.m_pdu.SetPwmDuty(m_psu, value);
            }
        }

        /// <summary>
        /// Gets the current voltage state of the PSU.
        /// </summary>
        public PDU_1.PsuStates State
        {
            get
            {
                // The client casts the state byte without a range check, so an unknown code
                // becomes an unnamed PsuStates value.
                return m_pdu.GetPsuState(m_psu);
            }
        }

        /// <summary>
        /// Gets the temperature sender voltage.
        /// </summary>
        public short Temperature
        {
            get
            {
                switch (m_psu)
                {
                    case PDU_1.Psu.Psu1:
                        // Index 2 in the ADC array, and Psu2Temp below is index 3. Each access
                        // calls GetADCValues again, so reading Temperature and then Voltage uses
                        // two separate results.
                        return m_pdu.GetADCValues()[(int)PDU_1.ADCValues.Psu1Temp];

                    case PDU_1.Psu.Psu2:
                        return m_pdu.GetADCValues()[(int)PDU_1.ADCValues.Psu2Temp];

                    default:
                        throw new System.Exception("Invalid psu");
                }
            }
        }

        /// <summary>
        /// Gets the voltage sense voltage.
        /// </summary>
        public short Voltage
        {
            get
            {
                switch (m_psu)
                {
                    case PDU_1.Psu.Psu1:
                        // Indices 0 and 1 for the two supplies; the raw short is returned with no
                        // scaling.
                        return m_pdu.GetADCValues()[(int)PDU_1.ADCValues.Psu1Volt];

                    case PDU_1.Psu.Psu2:
                        return m_pdu.GetADCValues()[(int)PDU_1.ADCValues.Psu2Volt];

                    default:
                        throw new System.Exception("Invalid psu");
                }
            }
        }

        /// <summary>
        /// Gets the PWM mode (open or closed).
        /// </summary>
        public PsuPwmMode PwmMode
        {
            get
            {
                // Same device setting as PwmClosedLoop, expressed as the enum: true maps to Closed
                // and false to Open.
                if (this.m_pdu.GetPwmClosedLoop(m_psu))
                    return PsuPwmMode.Closed;
                else
                    return PsuPwmMode.Open;
            }
            set
            {
                // Any value other than Closed, including Open or an undefined number, turns closed
                // loop off.
                if (value == PsuPwmMode.Closed)
                    this.m_pdu.SetPwmClosedLoop(m_psu, true);
                else
                    this.m_pdu.SetPwmClosedLoop(m_psu, false);
            }
        }

        public ushort Target_mV
        {
            get
            {
                // Returns the cached copy; a get causes no device traffic.
                return m_target_mV;
            }
            set
            {
                // Every parameter setter follows this order: the cache is written first, then the
                // value is sent. If the send throws, the getter still reports the new value until
                // RefreshFromPDU is called.
                m_target_mV = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.Target_mV, value);
            }
        }

        public ushort TargetTolerance_mV //!< Voltage closed loop controller target dead zone.
        {
            get
            {
                return m_targetTolerance_mV;
            }
            set
            {
                m_targetTolerance_mV = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.TargetTolerance_mV, value);
            }
        }

        public ushort TargetMin_mV
        {
            get
            {
                return m_targetMin_mV;
            }
            set
            {
                // Minimum, target and maximum are sent independently; this class does not keep
                // them in order.
                m_targetMin_mV = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.TargetMin_mV, value);
            }
        }

        public ushort TargetMax_mV
        {
            get
            {
                return m_targetMax_mV;
            }
            set
            {
                m_targetMax_mV = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.TargetMax_mV, value);
            }
        }

        public ushort PwmMin
        {
            get
            {
                return m_pwmMin;
            }
            set
            {
                // Same write-through pattern; the value is not checked against PwmMax.
                m_pwmMin = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.PwmMin, value);
            }
        }

        public ushort PwmMax
        {
            get
            {
                return m_pwmMax;
            }
            set
            {
                m_pwmMax = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.PwmMax, value);
            }
        }

        public ushort VoltageSwUnder_mV
        {
            get
            {
                return m_voltageSwUnder_mV;
            }
            set
            {
                m_voltageSwUnder_mV = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.VoltageSwUnder_mV, value);
            }
        }

        public ushort VoltageExcessive_mV
        {
            get
            {
                return m_voltageExcessive_mV;
            }
            set
            {
                m_voltageExcessive_mV = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.VoltageExcessive_mV, value);
            }
        }

        public ushort FanOnTemp_0p1deg
        {
            get
            {
                return m_fanOnTemp_0p1deg;
            }
            set
            {
                // FanOnTemp and FanOffTemp are written separately, and nothing here keeps one
                // above the other.
                m_fanOnTemp_0p1deg = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.FanOnTemp_0p1deg, value);
            }
        }

        public ushort FanOffTemp_0p1deg
        {
            get
            {
                return m_fanOffTemp_0p1deg;
            }
            set
            {
                m_fanOffTemp_0p1deg = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.FanOffTemp_0p1deg, value);
            }
        }

        public ushort MaxTemp_0p1deg
        {
            get
            {
                return m_maxTemp_0p1deg;
            }
            set
            {
                m_maxTemp_0p1deg = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.MaxTemp_0p1deg, value);
            }
        }

        public ushort ShutdownTemp_0p1deg
        {
            get
            {
                return m_shutdownTemp_0p1deg;
            }
            set
            {
                // Not compared with MaxTemp_0p1deg; each is sent as given.
                m_shutdownTemp_0p1deg = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.ShutdownTemp_0p1deg, value);
            }
        }

        public ushort ShutdownCurrent_mA
        {
            get
            {
                return m_shutdownCurrent_mA;
            }
            set
            {
                // Sent as a raw ushort, so the largest value that can be sent is 65535.
                m_shutdownCurrent_mA = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.ShutdownCurrent_mA, value);
            }
        }

        public ushort AlarmOnDelay_ms
        {
            get
            {
                return m_alarmOnDelay_ms;
            }
            set
            {
                m_alarmOnDelay_ms = value;
                // The on and off delays are separate parameters, and setting one leaves the other
                // unchanged.
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.AlarmOnDelay_ms, value);
            }
        }

        public ushort AlarmOffDelay_ms
        {
            get
            {
                return m_alarmOffDelay_ms;
            }
            set
            {
                m_alarmOffDelay_ms = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.AlarmOffDelay_ms, value);
            }
        }

        public ushort OvercurrentRetries
        {
            get
            {
                return m_overcurrentRetries;
            }
            set
            {
                // Retries and timeouts for each fault kind are separate parameters, each sent by
                // its own call, so changing both takes two sets.
                m_overcurrentRetries = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.OvercurrentRetries, value);
            }
        }

        public ushort OvercurrentTimeout_s
        {
            get
            {
                return m_overcurrentTimeout_s;
            }
            set
            {
                m_overcurrentTimeout_s = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.OvercurrentTimeout_s, value);
            }
        }

        public ushort OverVoltageRetries
        {
            get
            {
                return m_overVoltageRetries;
            }
            set
            {
                // Like the overcurrent pair, the over-voltage retry count and timeout are cached
                // and sent separately.
                m_overVoltageRetries = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.OverVoltageRetries, value);
            }
        }

        public ushort OverVoltageTimeout_s
        {
            get
            {
                return m_overVoltageTimeout_s;
            }
            set
            {
                m_overVoltageTimeout_s = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.OverVoltageTimeout_s, value);
            }
        }

        public ushort UnderVoltageRetries
        {
            get
            {
                return m_underVoltageRetries;
            }
            set
            {
                m_underVoltageRetries = value;
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.UnderVoltageRetries, value);
            }
        }

        public ushort UnderVoltageTimeout_s
        {
            get
            {
                return m_underVoltageTimeout_s;
            }
            set
            {
                m_underVoltageTimeout_s = value;
                // Last member of the write-through set; it matches the final case in
                // RefreshFromPDU.
                m_pdu.SetPsuParamater(m_psu, PDU_1.PsuParam.UnderVoltageTimeout_s, value);
            }
        }

        /// <summary>
        /// Refreshes this object to match the current value on the PDU.
        /// </summary>
        public void RefreshFromPDU(PDU_1.PsuParam psuParam)
        {
            // The device is queried before the switch, so even a value that matches no case costs
            // one read, and that value is then discarded.
            ushort value = m_pdu.GetPsuParamater(m_psu, psuParam);

            // Each case stores into the field its property getter returns. A new PsuParam member
            // needs a case here, a field and a property, or its value is read and thrown away.
            switch (psuParam)
            {
                case PDU_1.PsuParam.Target_mV:
                    m_target_mV = value;
                    break;
                case PDU_1.PsuParam.TargetTolerance_mV:
                    m_targetTolerance_mV = value;
                    break;
                case PDU_1.PsuParam.TargetMin_mV:
                    m_targetMin_mV = value;
                    break;
                case PDU_1.PsuParam.TargetMax_mV:
                    m_targetMax_mV = value;
                    break;
                case PDU_1.PsuParam.PwmMin:
                    m_pwmMin = value;
                    break;
                case PDU_1.PsuParam.PwmMax:
                    m_pwmMax = value;
                    break;
                case PDU_1.PsuParam.VoltageSwUnder_mV:
                    m_voltageSwUnder_mV = value;
                    break;
                case PDU_1.PsuParam.VoltageExcessive_mV:
                    m_voltageExcessive_mV = value;
                    break;
                case PDU_1.PsuParam.FanOnTemp_0p1deg:
                    m_fanOnTemp_0p1deg = value;
                    break;
                case PDU_1.PsuParam.FanOffTemp_0p1deg:
                    m_fanOffTemp_0p1deg = value;
                    break;
                case PDU_1.PsuParam.MaxTemp_0p1deg:
                    m_maxTemp_0p1deg = value;
                    break;
                case PDU_1.PsuParam.ShutdownTemp_0p1deg:
                    m_shutdownTemp_0p1deg = value;
                    break;
                case PDU_1.PsuParam.ShutdownCurrent_mA:
                    m_shutdownCurrent_mA = value;
                    break;
                case PDU_1.PsuParam.AlarmOnDelay_ms:
                    m_alarmOnDelay_ms = value;
                    break;
                case PDU_1.PsuParam.AlarmOffDelay_ms:
                    m_alarmOffDelay_ms = value;
                    break;
                case PDU_1.PsuParam.OvercurrentRetries:
                    m_overcurrentRetries = value;
                    break;
                case PDU_1.PsuParam.OvercurrentTimeout_s:
                    m_overcurrentTimeout_s = value;
                    break;
                case PDU_1.PsuParam.OverVoltageRetries:
                    m_overVoltageRetries = value;
                    break;
                case PDU_1.PsuParam.OverVoltageTimeout_s:
                    m_overVoltageTimeout_s = value;
                    break;
                case PDU_1.PsuParam.UnderVoltageRetries:
                    m_underVoltageRetries = value;
                    break;
                case PDU_1.PsuParam.UnderVoltageTimeout_s:
                    m_underVoltageTimeout_s = value;
                    break;
            }
        }
    }
}
