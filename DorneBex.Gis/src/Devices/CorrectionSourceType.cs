/*
 * Differential correction sources that a receiver may request or use. None is the default.
 */
namespace DorneBex.Gis.Devices;

public enum CorrectionSourceType
{
	None,
	SBAS,
	CMR,
	DFX,
	EDIF,
	ROX,
	RTCM2,
	RTCM3,
	RTCM_23,
	ARTK,
	ATLAS,
	BEIDOU,
	NTRIP_CONNECTING,
	NTRIP,
	ALTPPP,
	B2BPPP,
	QZSCLAS,
	GALHAS,
	SLAS,
	ALL
}
