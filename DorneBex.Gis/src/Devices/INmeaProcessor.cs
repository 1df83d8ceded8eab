using DorneBex.Gis.Nmea;

namespace DorneBex.Gis.Devices;

public interface INmeaProcessor : IGnssPositionProcessor, IGgaProvider
{
	/// <summary>
	/// When true, incoming sentences are not parsed into positions.
	/// </summary>
	bool DisableNmeaProcessing { get; set; }

	/// <summary>
	/// Estimated from incoming data, not from the configured rate.
	/// </summary>
	ReceiverUpdateRates EstimatedUpdateRate { get; }

	event EventHandler<AtlasDiagnosticInfoRecievedEventArgs>? AtlasDiagnosticInfoReceived;

	event EventHandler<BatteryInfoReceivedEventArgs>? BatteryInfoReceived;

	/// <summary>
	/// Raised whenever a valid nmea string has failed checksum validation.
	/// </summary>
	event EventHandler<NmeaEventArgs>? NmeaChecksumFailed;

	/// <summary>
	/// Raised whenever the raw nmea string is unable to be parsed.
	/// </summary>
	event EventHandler<NmeaEventArgs>? NmeaParseFailed;

	/// <summary>
	/// Raised whenever a valid Nmea string has been received by the receiver. However the
	/// Nmea string is parsed outside the NmeaProcessor implementation, it should be forwarded
	/// out by these event for other listeners to tie into.
	/// </summary>
	event EventHandler<NmeaEventArgs>? NmeaReceived;

	/// <summary>
	/// Entry point for bytes from IGnssDataProvider.DataReceived.
	/// </summary>
	void ProcessRawNmeaData(GnssDataReceivedEventArgs e);

	/// <summary>
	/// Time of the last receive, which can be compared to detect a stalled stream.
	/// </summary>
	TimeSpan LastReceiveTime { get; }

	/// <summary>
	/// Most recent battery report.
	/// </summary>
	BatteryInfo LastBatteryInfo { get; }
}

/// <summary>
/// Values are fixes per second, except FiveSeconds, which is a marker value rather than a rate.
/// </summary>
public enum ReceiverUpdateRates
{
	Zero = 0,

	One = 1,

	Two = 2,

	Four = 4,

	Five = 5,

	Ten = 10,

	Twenty = 20,

	FiveSeconds = 55,
}

/// <summary>
/// SBAS network selection; Auto leaves the choice to the receiver.
/// </summary>
public enum SBAS
{
	Auto,
	EGNOS,
	GAGAN,
	MSAS,
	SDCM,
	SouthPAN,
	WAAS,
	None
}
