namespace DorneBex.Gis.Positioning;

/// <summary>
/// Denotes the overall status of the location provider.
/// </summary>
public enum GnssPositionStatus
{
    /// <summary>
    /// The location provider is enabled by configuration
    /// </summary>
    Disabled,

    /// <summary>
    /// GPS device or location provider is ready for use
    /// </summary>
    Ready,

    /// <summary>
    /// The GPS device or location provider is initializing or proceeding normally.  Use this status when talking to a GPS
    /// device that takes time to initailze when starting up or when going to sleep and waking up
    /// </summary>
    Initializing,

    /// <summary>
    /// Signals are being received from the GPS device,  but no position information is being passed to this application.
    /// </summary>
    NoData,

    /// <summary>
    /// Currently only used internally or when processes are temporarily stopped.  Notifies position listeners that the
    /// state of this device is unknown.
    /// </summary>
    Unknown
}
