// Stand-in for the PDU device itself (the hardware is not rebuilt): a DrasaTec.PDU_1.Server that
// answers every request from a PDU's state kept in memory. Start it with a connection string,
// e.g. "Stream=ftusb;SerialNumber=SIM00001" (through the FTDI stand-in) or
// "Stream=pdp;Host=127.0.0.1;Port=60001"; it accepts again after each close.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using DrasaTec.PDU_1;
using ExceptionType = DrasaTec.PDU_1.DrasaTecException.ExceptionType;

namespace PduSimulator
{
    public class PduSimulator : Server
    {
        private readonly object m_lock = new object();
        private readonly Stopwatch m_runningTime = Stopwatch.StartNew();

        private string m_partNumber = "PDU-6";
        private string m_serialNumber = "000000000001";
        private readonly ushort[] m_common = new ushort[Enum.GetValues(typeof(CommonParam)).Length];
        private readonly ushort[,] m_psuParams = new ushort[2, Enum.GetValues(typeof(PsuParam)).Length];
        private readonly ushort[,] m_portParams = new ushort[6, Enum.GetValues(typeof(PortParam)).Length];
        private readonly bool[] m_closedLoop = { true, true };
        private readonly ushort[] m_pwmDuty = new ushort[2];
        private Modes m_mode = Modes.Fixed;
        private readonly AdcScaling[] m_scaling = new AdcScaling[Enum.GetValues(typeof(AdcType)).Length];
        private AdcSpeedSetting m_speedSetting = new AdcSpeedSetting();
        private ushort m_averaging = 1;
        private ushort m_configVersion;
        private List<byte> m_download;
        private uint m_downloadLength;

        /// <summary>
        /// The last complete firmware image received.
        /// </summary>
        public byte[] Firmware { get; private set; }

        public PduSimulator()
        {
            for (int i = 0; i < m_scaling.Length; i++)
                m_scaling[i] = new AdcScaling();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PduSimulator.exe <connection string>");
                Environment.Exit(2);
            }
            var simulator = new PduSimulator();
            var closed = new AutoResetEvent(false);
            simulator.Closed += (sender, e) => closed.Set();
            while (true)
            {
                Console.WriteLine("PDU stand-in waiting on {0}", args[0]);
                simulator.Accept(args[0]);
                Console.WriteLine("Connected");
                closed.WaitOne();
                Console.WriteLine("Connection closed");
            }
        }

        private static bool Defined<T>(T value)
        {
            return Enum.IsDefined(typeof(T), value);
        }

        private static LogTime ToLogTime(TimeSpan t)
        {
            LogTime log = new LogTime();
            log.Days = (ushort)t.Days;
            log.Hours = (ushort)t.Hours;
            log.Minutes = (ushort)t.Minutes;
            log.Seconds = (ushort)t.Seconds;
            return log;
        }

        protected override void Poll()
        {
            Info info = new Info();
            info.Ready = true;
            PollReturn(info);
        }

        protected override void SetPartNumber(string pnum)
        {
            lock (m_lock) m_partNumber = pnum;
            SetPartNumberReturn();
        }

        protected override void GetPartNumber()
        {
            lock (m_lock) GetPartNumberReturn(m_partNumber);
        }

        protected override void SetSerialNumber(string snum)
        {
            lock (m_lock) m_serialNumber = snum;
            SetSerialNumberReturn();
        }

        protected override void GetSerialNumber()
        {
            lock (m_lock) GetSerialNumberReturn(m_serialNumber);
        }

        protected override void SetCommonParameter(CommonParam param, ushort value)
        {
            if (!Defined(param)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            lock (m_lock) m_common[(int)param] = value;
            SetCommonParameterReturn();
        }

        protected override void GetCommonParameter(CommonParam param)
        {
            if (!Defined(param)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            lock (m_lock) GetCommonParameterReturn(m_common[(int)param]);
        }

        protected override void GetPDUOnTime()
        {
            GetPDUOnTimeReturn(ToLogTime(m_runningTime.Elapsed));
        }

        protected override void GetFanOnTime()
        {
            GetFanOnTimeReturn(ToLogTime(m_runningTime.Elapsed));
        }

        protected override void SetOperatingMode(Modes mode)
        {
            if (!Defined(mode)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            lock (m_lock) m_mode = mode;
            SetOperatingModeReturn();
        }

        protected override void GetOperatingMode()
        {
            lock (m_lock) GetOperatingModeReturn(m_mode);
        }

        protected override void DownloadStart(StartData data)
        {
            lock (m_lock)
            {
                m_download = new List<byte>();
                m_downloadLength = data.DataLength;
            }
            DownloadStartReturn();
        }

        protected override void Download(FileData data)
        {
            lock (m_lock)
            {
                if (m_download == null) { DrasaTecException(ExceptionType.InvalidOperation); return; }
                if (data.DataLength > data.Data.Length || m_download.Count + data.DataLength > m_downloadLength)
                {
                    DrasaTecException(ExceptionType.SizeExceeded);
                    return;
                }
                for (int i = 0; i < data.DataLength; i++)
                    m_download.Add(data.Data[i]);
            }
            DownloadReturn();
        }

        protected override void DownloadEnd(EndData data)
        {
            lock (m_lock)
            {
                if (m_download == null || m_download.Count != m_downloadLength)
                {
                    DrasaTecException(ExceptionType.InvalidOperation);
                    return;
                }
                Firmware = m_download.ToArray();
                m_download = null;
            }
            DownloadEndReturn();
        }

        /// <summary>
        /// Each supply reads its target voltage, each port its target current and the voltage of
        /// the supply feeding it; the temperatures sit midway between the fan's on and off points.
        /// </summary>
        protected override void GetADCData()
        {
            short[] values = new short[16];
            lock (m_lock)
            {
                for (int psu = 0; psu < 2; psu++)
                {
                    values[(int)ADCValues.Psu1Volt + psu] = (short)m_psuParams[psu, (int)PsuParam.Target_mV];
                    values[(int)ADCValues.Psu1Temp + psu] = (short)((m_psuParams[psu, (int)PsuParam.FanOnTemp_0p1deg] + m_psuParams[psu, (int)PsuParam.FanOffTemp_0p1deg]) / 2);
                }
                for (int port = 0; port < 6; port++)
                {
                    values[(int)ADCValues.Port1Cur + port] = (short)m_portParams[port, (int)PortParam.TargetCurrent_mA];
                    values[(int)ADCValues.Port1Volt + port] = (short)m_psuParams[0, (int)PsuParam.Target_mV];
                }
            }
            GetADCDataReturn(values);
        }

        protected override void GetPWMData()
        {
            lock (m_lock) GetPWMDataReturn((ushort[])m_pwmDuty.Clone());
        }

        protected override void SetPsuParameter(Psu psu, PsuParam param, ushort value)
        {
            if (!Defined(psu) || !Defined(param)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            lock (m_lock)
            {
                for (int i = 0; i < 2; i++)
                    if (psu == Psu.AllPsus || (int)psu == i)
                        m_psuParams[i, (int)param] = value;
            }
            SetPsuParameterReturn();
        }

        protected override void GetPsuParameter(Psu psu, PsuParam param)
        {
            if (!Defined(psu) || !Defined(param)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            if (psu == Psu.AllPsus) { DrasaTecException(ExceptionType.InvalidArgument); return; }
            lock (m_lock) GetPsuParameterReturn(m_psuParams[(int)psu, (int)param]);
        }

        protected override void SetPwmClosedLoop(Psu psu, bool closed)
        {
            if (!Defined(psu)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            lock (m_lock)
            {
                for (int i = 0; i < 2; i++)
                    if (psu == Psu.AllPsus || (int)psu == i)
                        m_closedLoop[i] = closed;
            }
            SetPwmClosedLoopReturn();
        }

        protected override void GetPwmClosedLoop(Psu psu)
        {
            if (!Defined(psu)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            if (psu == Psu.AllPsus) { DrasaTecException(ExceptionType.InvalidArgument); return; }
            lock (m_lock) GetPwmClosedLoopReturn(m_closedLoop[(int)psu]);
        }

        protected override void SetPwmDuty(Psu psu, ushort pwmDuty)
        {
            if (!Defined(psu)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            lock (m_lock)
            {
                for (int i = 0; i < 2; i++)
                    if (psu == Psu.AllPsus || (int)psu == i)
                        m_pwmDuty[i] = pwmDuty;
            }
            SetPwmDutyReturn();
        }

        protected override void GetPwmDuty(Psu psu)
        {
            if (!Defined(psu)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            if (psu == Psu.AllPsus) { DrasaTecException(ExceptionType.InvalidArgument); return; }
            lock (m_lock) GetPwmDutyReturn(m_pwmDuty[(int)psu]);
        }

        protected override void GetPsuState(Psu psu)
        {
            if (!Defined(psu)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            if (psu == Psu.AllPsus) { DrasaTecException(ExceptionType.InvalidArgument); return; }
            GetPsuStateReturn(PsuStates.Enabled);
        }

        /// <summary>
        /// No fault is ever logged: the record is all zero.
        /// </summary>
        protected override void GetPsuFault()
        {
            PsuFault fault = new PsuFault();
            fault.faultTime = new LogTime();
            GetPsuFaultReturn(fault);
        }

        protected override void SetPortParameter(Port port, PortParam param, ushort value)
        {
            if (!Defined(port) || !Defined(param)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            lock (m_lock)
            {
                for (int i = 0; i < 6; i++)
                    if (port == Port.AllPorts || (int)port == i)
                        m_portParams[i, (int)param] = value;
            }
            SetPortParameterReturn();
        }

        protected override void GetPortParameter(Port port, PortParam param)
        {
            if (!Defined(port) || !Defined(param)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            if (port == Port.AllPorts) { DrasaTecException(ExceptionType.InvalidArgument); return; }
            lock (m_lock) GetPortParameterReturn(m_portParams[(int)port, (int)param]);
        }

        /// <summary>
        /// A port with a target current is in regulation; one without is only enabled.
        /// </summary>
        protected override void GetPortState(Port port)
        {
            if (!Defined(port)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            if (port == Port.AllPorts) { DrasaTecException(ExceptionType.InvalidArgument); return; }
            lock (m_lock)
                GetPortStateReturn(m_portParams[(int)port, (int)PortParam.TargetCurrent_mA] > 0 ? PortStates.TargetNormal : PortStates.Enabled);
        }

        protected override void GetPortFault()
        {
            PortFault fault = new PortFault();
            fault.faultTime = new LogTime();
            GetPortFaultReturn(fault);
        }

        protected override void GetAdcScaleFactor(AdcType type)
        {
            if (!Defined(type)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            lock (m_lock) GetAdcScaleFactorReturn(m_scaling[(int)type]);
        }

        protected override void SetAdcScaleFactor(AdcType type, AdcScaling scaling)
        {
            if (!Defined(type)) { DrasaTecException(ExceptionType.InvalidEnumValue); return; }
            lock (m_lock) m_scaling[(int)type] = scaling;
            SetAdcScaleFactorReturn();
        }

        protected override void GetAdcSpeedSetting()
        {
            lock (m_lock) GetAdcSpeedSettingReturn(m_speedSetting);
        }

        protected override void SetAdcSpeedSetting(AdcSpeedSetting setting)
        {
            lock (m_lock) m_speedSetting = setting;
            SetAdcSpeedSettingReturn();
        }

        protected override void GetAdcAveraging()
        {
            lock (m_lock) GetAdcAveragingReturn(m_averaging);
        }

        protected override void SetAdcAveraging(ushort value)
        {
            if (value == 0) { DrasaTecException(ExceptionType.ArgumentOutOfRange); return; }
            lock (m_lock) m_averaging = value;
            SetAdcAveragingReturn();
        }

        /// <summary>
        /// One conversion takes the sample time plus the conversion clocks, repeated for each
        /// averaged sample.
        /// </summary>
        protected override void GetAdcTimeTaken()
        {
            lock (m_lock)
                GetAdcTimeTakenReturn((ushort)(m_averaging * (m_speedSetting.samc + m_speedSetting.adcs + 1)));
        }

        protected override void WriteConfigData()
        {
            lock (m_lock) m_configVersion++;
            WriteConfigDataReturn();
        }

        protected override void GetConfigVersion()
        {
            lock (m_lock) GetConfigVersionReturn(m_configVersion);
        }

        protected override void IssueReset()
        {
            IssueResetReturn();
        }
    }
}
