using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Gis.Ntrip;

namespace DorneBex.Gis.Devices;

/// <summary>
/// All managed GNSS receivers should implement this contract:
/// 1. To expose it for use in the UI.
/// 2. To use it for interacting with your GPS receiver.
/// 3. To provided device-specific commands, firmware upgrades, ntrip and sbas configurations.
/// </summary>
public interface IGnssReceiver : INmeaGnssDevice, IGnssPositionProcessor, INmeaProcessor, IGgaProvider, IAsyncDisposable, IConfigurationManager
{
	/// <summary>
	/// Changes raise IsConnectedChanged.
	/// </summary>
	bool IsConnected { get; }

	/// <summary>
	/// When false, NtripController is expected to be null.
	/// </summary>
	bool SupportsNtrip { get; }

	INmeaProcessor NmeaProcessor { get; }

	NtripController? NtripController { get; }

	string ReceiverModel { get; }

	string ReceiverName { get; }

	string ReceiverSerialNumber { get; }

	/// <summary>
	/// Raised any time the baud rate has been changed or set automatically by the receiver.
	/// </summary>
	event EventHandler<int>? BaudRateChanged;

	/// <summary>
	/// Raised whenever a device command times out.
	/// </summary>
	event EventHandler<ReceiverCommand> CommandTimeout;

	/// <summary>
	/// Raised whenever a set of raw NMEA data has been received by our implementation.
	/// This event should be implemented by your GNSS receiver type supporting Bluetooth
	/// or other communications protocols and forwarded to subscribed listeners.
	/// </summary>
	event EventHandler<GnssProcessedDataEventArgs> DataProcessed;

	/// <summary>
	/// Perform a test initially and automatically (if specified)
	/// whenever a new data provider is assigned.
	/// </summary>
	/// <param name="dataProvider">a valid IGnssDataProvider to be tested with</param>
	Task<DetectionResult> Detect(IGnssDataProvider dataProvider, CancellationToken? cancellationToken = null);

	/// <summary>
	/// Raised any time the IsConnected state is changed in the underlying implementation.
	/// Likely to occur from within a task run from DetectConnected as a result of a change
	/// to the IGnssDataProvider that is assigned.
	/// </summary>
	event EventHandler IsConnectedChanged;

	/// <summary>
	/// To support preview screens, ensure that the receiver's current configuration reflects its outgoing configuration
	/// so that it can save based on an updated setting.
	/// </summary>
	void OnPreviewSave();

	/// <summary>
	/// Save the current configuration, commands, and other settable values to persistent storage.
	///
	/// For non-volatile setting persistence, implementations typically call
	/// <see cref="IConfigurationManager.Configurations"/>.OnPersistSettings(<paramref name="storage"/>).
	/// </summary>
	/// <param name="storage">Setting persistence abstraction (app settings, local storage, etc.)</param>
	Task Save(ISettingStore storage);

	/// <summary>
	/// A structured command with result tracking; timeouts also raise CommandTimeout.
	/// </summary>
	Task<DeviceCommandResult> SendCommand(ReceiverCommand command);

	/// <summary>
	/// Sends raw command text with no result tracking.
	/// </summary>
	Task SendCommand(string command);
}
