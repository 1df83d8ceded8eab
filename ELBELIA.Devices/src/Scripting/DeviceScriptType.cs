namespace ELBELIA.Devices.Scripting;

/// <summary>
/// Represents a device script type.
/// </summary>
public enum DeviceScriptType
{
    /// <summary>
    /// The device event that a device script is loaded for and run on.
    /// </summary>
    Initialization,
    CollectionSetup,
    Countdown,
    Calibration,
    CalibrationSample,
    Tare,
    GleanStart,
    GleanStop,
    DiagnosticsEnter,
    DiagnosticsExit
}
