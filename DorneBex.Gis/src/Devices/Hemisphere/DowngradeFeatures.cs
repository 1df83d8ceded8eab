namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Known features that may have been disabled because of governmental
/// restrictions.
/// </summary>
public enum DowngradeFeatures
{
    /// <summary>
    /// Values are separate bits so several restrictions can be combined, although the enum has no
    /// Flags attribute.
    /// </summary>
    None = 0,
    OneHertz = 0x1,
    FiveHertz = 0x2,
    ZeroHertz = 0x4,
    ChinaGeofence = 0x8,
    BeidouOnly = 0x10,

    /// <summary>
    /// Limited update rate to 5Hz
    /// </summary>
    LowPerformance = 0x20
}
