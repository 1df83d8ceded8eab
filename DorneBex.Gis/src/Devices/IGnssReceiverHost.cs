using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices;

/// <summary>
/// The IGnssReceiverHost provides services that allow us to support multiple receiver
/// types through the app.
/// </summary>
public interface IGnssReceiverHost : IAsyncDisposable
{
	/// <summary>
	/// The current IGnssReceiver instance. This will be null until a provider is
	/// assigned and type-detection has been successfully performed.
	/// </summary>
	IGnssReceiver? Current { get; }

	/// <summary>
	/// Receiver types tried during detection, in order.
	/// </summary>
	IReadOnlyList<GnssReceiverRegistration> RegisteredReceivers { get; }

	/// <summary>
	/// Connect to a device specified by the generic type matching IGnssDevice. Generally
	/// this includes GPS and GNSS discriminated types but can be any thing your app can
	/// detect and connect to over a serial connection. Prefer to specify this type
	/// and let the host check with your device to confirm your choice.
	/// </summary>
	/// <typeparam name="T">Any GNSS device you wish to connect to</typeparam>
	/// <param name="provider">an appropriate serial connection provider that is likely connected to our GNSS device already
	/// but not necessarily</param>
	Task<bool> Connect<T>(IGnssDataProvider provider) where T : IGnssReceiver;

	/// <summary>
	/// The CurrentGnssDevice has changed instances.  If you have cached it somewhere, you need to remove that reference and
	/// add the new one if you still need it.
	/// </summary>
	event EventHandler? CurrentGnssDeviceChanged;

	/// <summary>
	/// Given an IGnssDataProvider-derived instance, attempt to discover what kind
	/// of native GNSS device may be on the other end of the serial port it monitors.
	/// The successful result will store this information in the current receiver property.
	/// </summary>
	/// <param name="provider">an instance of IGnssDataProvider matching a device you wish to connect to</param>
	/// <param name="receiverTypeHint">a preferred receiver differentiator to test, which does not guarantee
	/// a receiver of the specified type</param>
	/// <returns>IGnssReceiver</returns>
	Task<IGnssReceiver?> DetectReceiverType(IGnssDataProvider provider, bool leaveEnabled = false, string? receiverTypeHint = null, CancellationToken? cancellationToken = null);

	/// <summary>
	/// Results of the detection attempts recorded for this provider.
	/// </summary>
	IList<DetectionResult> GetDetectionResults(IGnssDataProvider dataProvider);

	/// <summary>
	/// A ReceiverError has occurred on at lease one of our available receiver instances.
	/// </summary>
	event EventHandler<GnssDeviceErrorEventArgs>? ReceiverError;

	/// <summary>
	/// Adds a receiver type to the detection list; the regex matches device names to try first.
	/// </summary>
	void RegisterReceiver<T>(string? deviceNameHintRegex = null) where T : GnssReceiver;

	/// <summary>
	/// appendToEnd places the type last in detection order instead of first.
	/// </summary>
	void RegisterReceiver<T>(bool appendToEnd, string? deviceNameHintRegex = null) where T : GnssReceiver;

	/// <summary>
	/// Update the underlying data provider (ISerialGnssDataProvider) on the shared instance.
	/// Should probably not be called over and over but rather once per instance however the
	/// provider itself can be updated as necessary to accomodate user changes to its settings.
	/// </summary>
	void UpdateDataProvider(IGnssDataProvider dataProvider);
}
