namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Gives direct access to this device's CaptureDataStream.
/// </summary>
public interface ICaptureDataStreamHost
{
    /// <summary>
    /// This device's CaptureDataStream. If assigned by the caller,
    /// this object will not automatically dispose of that object when replaced
    /// or when <see cref="IDisposable.Dispose"/> is called. Whoever allocates the stream should
    /// dispose of it as appropriate.
    /// </summary>
    /// <remarks>
    /// While capturing is enabled this property will throw <see cref="InvalidOperationException"/>.
    /// To acheive this operation while capturing is enabled:
    /// <list>
    /// <item>Set EnableCapture = false.</item>
    /// <item>Set CaptureDataStream = some stream.</item>
    /// <item>
    /// If EnableCapture is true, it may begin capturing on whatever threads that triggers, possibly
    /// the UI thread.
    /// </item>
    /// </list>
    /// </remarks>
    CaptureDataStream? CaptureDataStream { get; set; }
}
