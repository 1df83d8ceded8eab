/*
 * Outcomes of receiver detection. Timeout is zero, so it is the default value.
 */
namespace DorneBex.Gis.Devices;

public enum DetectionResult
{
	Timeout,
	ReceiverReplyFailed,
	ErrorOut,
	Success,
	NoData
}
