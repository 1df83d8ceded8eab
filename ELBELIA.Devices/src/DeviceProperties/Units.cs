namespace ELBELIA.Devices.DeviceProperties;

/// <summary>
///     Represents the unit of measure for a <see cref="IDeviceProperty" />.
/// </summary>
public enum Units
{
    /// <summary>
    ///     Metric
    /// </summary>
    Metric,

    /// <summary>
    ///     English
    /// </summary>
    English,

    /// <summary>
    ///     Device Default
    /// </summary>
    DeviceDefault,

    /// <summary>
    /// No unit system applies.
    /// </summary>
    None
}
