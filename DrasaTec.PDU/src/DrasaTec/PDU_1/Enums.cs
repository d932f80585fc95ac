/*
 * Declares the byte-sized codes used to talk to the PDU: selectors for supplies and ports, indices
 * into the ADC reading array, bit masks for alarm bytes, state codes, and identifiers for per-PSU,
 * per-port and common parameters. Every member takes implicit numbering from zero except those
 * with an explicit value, so reordering a member changes the number exchanged with the device.
 */
namespace DrasaTec.PDU_1
{
    public enum AdcType : byte { portVoltage, portCurrent, psuVoltage, temp }

    /// <summary>
    /// Member order is the index into the array from GetADCValues, e.g. Psu1Temp is 2 and Port1Volt
    /// is 10.
    /// </summary>
    public enum ADCValues : byte
    {
        Psu1Volt, Psu2Volt, Psu1Temp, Psu2Temp,
        Port1Cur, Port2Cur, Port3Cur, Port4Cur, Port5Cur, Port6Cur,
        Port1Volt, Port2Volt, Port3Volt, Port4Volt, Port5Volt, Port6Volt
    };

    /// <summary>
    /// AllPsus (2) names no single supply; PDUPowerSupply throws for it when reading temperature or
    /// voltage.
    /// </summary>
    public enum Psu : byte { Psu1, Psu2, AllPsus };

    /// <summary>
    /// Bit masks tested with &amp; against one alarm byte: a byte of 5 means tempHigh and
    /// voltageLow.
    /// </summary>
    public enum PsuAlarms : byte { tempHigh=1, voltageHigh=2, voltageLow=4 };

    public enum PortAlarms : byte
    {
        /// <summary>
        /// Also bit masks, one bit each from 1 to 64, so several port alarms can be set in one
        /// byte.
        /// </summary>
        currentHigh=1, currentLow=2, voltageLow=4, targetLow=8, targetHigh=16, voltageOn=32, shortCircuit=64
    };

    public enum PsuStates : byte { Enabled, Disabled, OverCurrent, OverVoltage, UnderVoltage, OverTemp };

    /// <summary>
    /// PDUPowerSupply reads every member when it is constructed, so adding a member adds one device
    /// read there.
    /// </summary>
    public enum PsuParam : byte
    {
        Target_mV,
        TargetTolerance_mV, //!< Voltage closed loop controller target dead zone.
        TargetMin_mV,
        TargetMax_mV,
        PwmMin,
        PwmMax,
        VoltageSwUnder_mV,
        VoltageExcessive_mV,
        FanOnTemp_0p1deg,
        FanOffTemp_0p1deg,
        MaxTemp_0p1deg,
        ShutdownTemp_0p1deg,
        ShutdownCurrent_mA,
        AlarmOnDelay_ms,
        AlarmOffDelay_ms,

        OvercurrentRetries,
        OvercurrentTimeout_s,
        OverVoltageRetries,
        OverVoltageTimeout_s,
        UnderVoltageRetries,
        UnderVoltageTimeout_s
    };

    public enum Port : byte { Port1, Port2, Port3, Port4, Port5, Port6, AllPorts };

    public enum PortParam : byte
    {
        TargetCurrent_mA,
        NoLoadCurrent_mA,
        ShutdownCurrent_mA,

        MinLearnableCurrent_mA,
        MaxLearnableCurrent_mA,
        CustMinLearnCurrent_mA,
        CustMaxLearnCurrent_mA,

        WindowHalfWidth_mA,
        WindowHysterisis_mA,
        VoltageOkThreshold_mV,

        ShutdownVoltage_mV,
        DisabledVoltage_mV,

        AlarmOnDelay_ms,
        AlarmOffDelay_ms,

        OvercurrentRetries,
        OvercurrentTimeout_s,
        ShortCircuitRetries,
        ShortCircuitTimeout_s,
        UnderVoltageRetries,
        UnderVoltageTimeout_s
    };

    public enum CommonParam : byte
    {
        PortStartupDelay_ms,
        MajorFaultRetry_min,
        PortCheckTimeout_ms,
        PsuCheckTimeout_ms
    };

    public enum PortStates : byte
    {
        Startup,
        Learning,
        LearnInit,
        TargetSet,
        TargetNormal,
        TargetLow,
        TargetHigh,

        OverCurrent,
        ShortCircuit,
        UnderVoltage,

        Enabled,
        Disabled,
        Off
    };

    public enum Modes : byte { Fixed, Learning };
}
