namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// These values are not necessarily what you want to program. There's a lot of fallout when
/// programming these desktop values, so be careful.
/// </summary>
/// <remarks>
/// From the technical reference manual:
/// <para>
/// The changes can not be saved allowed: Setting 1 in the “save” field while changing the
/// JMode value is not allowed.
/// </para>
/// <para>
/// Depending and which option is active, some serial ports must not (or can not) be used.
/// If some ports are set in the protocols, the “NONE” protocol must be set to avoid
/// report “incorrect field” error.
/// </para>
/// </remarks>
public enum JMode
{
    /// <summary>
    /// Values are fixed numbers; keep them stable because JMode changes cannot be saved together
    /// with the save field set.
    /// </summary>
    Base = 0,
    FixLoc = 1,
    Forest = 2,
    GloFix = 3,
    GpsOnly = 4,
    L1Only = 5,
    Mixed = 6,
    NullNmea = 7,
    SbasNoRtk = 8,
    SbasR = 9,
    SureTrack = 10,
    TimeKeep = 11,
    Tunnel = 12,
    GloOff = 13
}
