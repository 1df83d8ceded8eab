/*
 * Battery report intervals, each backed by a one-byte code from 0x00 to 0x06.
 */
namespace DorneBex.Gis.Devices;

public enum BatteryReportRate
{
	Disabled = 0x00,
	OneSecond = 0x01,
	TwoSecond = 0x02,
	FiveSecond = 0x03,
	TenSecond = 0x04,
	ThirtySecond = 0x05,
	Minute = 0x06
}
