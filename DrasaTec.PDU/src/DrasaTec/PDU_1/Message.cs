/*
 * Gives each message of the PDU protocol its one-byte opcode, numbered without gaps from 0x00 to
 * 0x26. Every Return name is an alias that takes its value from the request name, so a reply is
 * matched to its request by comparing bytes. Because two names share each value, ToString or
 * Enum.GetName on such a value may give either name.
 */
namespace DrasaTec.PDU_1
{
	/// <summary>
	/// The opcode that starts each message. A reply carries the opcode of its request, and an
	/// error reply the opcode 0x00 followed by the exception type.
	/// </summary>
	internal enum Message : byte
	{
		/// <summary>
		/// 0x00 has no request partner, so no request may ever be given this value.
		/// </summary>
		DrasaTecException = 0x00,
		/// <summary>
		/// Each Return name is assigned from its request name, so both compile to the same byte and
		/// changing one number moves both.
		/// </summary>
		IssueReset = 0x01, IssueResetReturn = IssueReset,
		Download = 0x02, DownloadReturn = Download,
		DownloadEnd = 0x03, DownloadEndReturn = DownloadEnd,
		DownloadStart = 0x04, DownloadStartReturn = DownloadStart,
		GetAdcAveraging = 0x05, GetAdcAveragingReturn = GetAdcAveraging,
		GetADCData = 0x06, GetADCDataReturn = GetADCData,
		GetAdcScaleFactor = 0x07, GetAdcScaleFactorReturn = GetAdcScaleFactor,
		GetAdcSpeedSetting = 0x08, GetAdcSpeedSettingReturn = GetAdcSpeedSetting,
		GetAdcTimeTaken = 0x09, GetAdcTimeTakenReturn = GetAdcTimeTaken,
		GetCommonParameter = 0x0A, GetCommonParameterReturn = GetCommonParameter,
		GetConfigVersion = 0x0B, GetConfigVersionReturn = GetConfigVersion,
		GetFanOnTime = 0x0C, GetFanOnTimeReturn = GetFanOnTime,
		GetOperatingMode = 0x0D, GetOperatingModeReturn = GetOperatingMode,
		GetPartNumber = 0x0E, GetPartNumberReturn = GetPartNumber,
		GetPDUOnTime = 0x0F, GetPDUOnTimeReturn = GetPDUOnTime,
		GetPortFault = 0x10, GetPortFaultReturn = GetPortFault,
		GetPortParameter = 0x11, GetPortParameterReturn = GetPortParameter,
		GetPortState = 0x12, GetPortStateReturn = GetPortState,
		GetPsuFault = 0x13, GetPsuFaultReturn = GetPsuFault,
		GetPsuParameter = 0x14, GetPsuParameterReturn = GetPsuParameter,
		GetPsuState = 0x15, GetPsuStateReturn = GetPsuState,
		GetPwmClosedLoop = 0x16, GetPwmClosedLoopReturn = GetPwmClosedLoop,
		GetPWMData = 0x17, GetPWMDataReturn = GetPWMData,
		GetPwmDuty = 0x18, GetPwmDutyReturn = GetPwmDuty,
		GetSerialNumber = 0x19, GetSerialNumberReturn = GetSerialNumber,
		Poll = 0x1A, PollReturn = Poll,
		SetAdcAveraging = 0x1B, SetAdcAveragingReturn = SetAdcAveraging,
		SetAdcScaleFactor = 0x1C, SetAdcScaleFactorReturn = SetAdcScaleFactor,
		SetAdcSpeedSetting = 0x1D, SetAdcSpeedSettingReturn = SetAdcSpeedSetting,
		SetCommonParameter = 0x1E, SetCommonParameterReturn = SetCommonParameter,
		SetOperatingMode = 0x1F, SetOperatingModeReturn = SetOperatingMode,
		SetPartNumber = 0x20, SetPartNumberReturn = SetPartNumber,
		SetPortParameter = 0x21, SetPortParameterReturn = SetPortParameter,
		SetPsuParameter = 0x22, SetPsuParameterReturn = SetPsuParameter,
		SetPwmClosedLoop = 0x23, SetPwmClosedLoopReturn = SetPwmClosedLoop,
		SetPwmDuty = 0x24, SetPwmDutyReturn = SetPwmDuty,
		SetSerialNumber = 0x25, SetSerialNumberReturn = SetSerialNumber,
		/// <summary>
		/// 0x26 is the highest opcode, so a new message needs the next free value; reusing one
		/// would make two requests indistinguishable on the wire.
		/// </summary>
		WriteConfigData = 0x26, WriteConfigDataReturn = WriteConfigData
	}
}
