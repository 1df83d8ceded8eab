/*
 * Preferred correction choices. Unknown is zero, so it is the default value.
 */
namespace DorneBex.Gis.Devices;

public enum CorrectionOption
{
	Unknown,
	Auto,
	ATLAS,
	SBAS,
	NTRIP,
	None
}
