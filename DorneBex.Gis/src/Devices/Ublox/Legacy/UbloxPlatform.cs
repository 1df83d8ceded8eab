namespace DorneBex.Gis.Devices.Ublox.Legacy;

/// <summary>
/// From u-blox protocol Section 37.7.5:
/// </summary>
/// <remarks>
/// Set the navigation engine settings. Navigation input filters can be used to control the
/// dynamic platform model which applies an a prioriconstraint on vehicle dynamics.
/// </remarks>
public enum UbloxPlatform
{
    /// <summary>
    /// Value 0x1 is not used, so casting a raw value of 1 gives an unnamed member.
    /// </summary>
    Portable = 0x0,
    Stationary = 0x2,
    Pedestrian = 0x3,
    Automotive = 0x4,
    Sea = 0x5,
    Airborne1G = 0x6,
    Airborne2G = 0x7,
    Airborne4G = 0x8
}
