namespace DorneBex.Gis.Devices;

/// <summary>
/// Any type that implements IGnssDataProvider provides nmea stream data from a serial or network
/// port that's available to it.  This type is not GPS Specific although, at this point, it handles
/// parsing NMEA strings specifically.
/// </summary>   
public interface IGnssDataProvider : IAsyncDisposable, IDisposable
{
	/// <summary>
	/// Changes raise IsEnabledChanged; it is set false when an Error reports a closed port.
	/// </summary>
	bool IsEnabled { get; }

	/// <summary>
	/// Notify that new data has been received from our gnss source.  Provide it to the listener.
	/// </summary>
	event EventHandler<GnssDataReceivedEventArgs> DataReceived;

	/// <summary>
	/// Disconnect from the incoming NMEA data stream.
	/// </summary>
	Task Disable();

	/// <summary>
	/// Attempt to enable the provider's data stream.
	/// </summary>
	Task Enable(CancellationToken? cancellationToken = null);

	/// <summary>
	/// Raise an error event here and set the IsEnabled to been false if the associated
	/// data provider or port is closed and will no longer be producing data.
	/// </summary>
	event EventHandler<GnssDeviceErrorEventArgs> Error;

	/// <summary>
	/// Fired when <see cref="Enable"/> or <see cref="Disable"/> is called on the provider
	/// and the enabled state changes.  Use this to couple with user operations that are initiated
	/// from the UI or other contexts.
	/// </summary>
	event EventHandler IsEnabledChanged;

	/// <summary>
	/// Receiver is sending a serial pulse that it is live and possibly ready to communicate.
	/// </summary>
	event EventHandler PulseReceived;

	/// <summary>
	/// Send a message over the serial connection, appending <code>\r\n</code> newline to the end of the text for you.
	/// </summary>
	ValueTask SendCommand(string text);

	/// <summary>
	/// Send a raw message over the serial connection. Does not encode text for you or append and newline message.
	/// </summary>
	ValueTask SendCommand(byte[] data);
}
