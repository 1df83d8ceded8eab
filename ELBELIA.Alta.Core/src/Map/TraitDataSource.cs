namespace ELBELIA.Alta.Map;

/// <summary>
/// Identifies where the value of a trait comes from.
/// </summary>
public enum TraitDataSource
{
    /// <summary>
    /// Data is entered by the keyboard.
    /// </summary>
    Keyboard,

    /// <summary>
    /// Data is retrieved from the GPS unit.
    /// </summary>
    Gps,

    /// <summary>
    /// Data is retrieved from a device.
    /// </summary>
    Device,

    /// <summary>
    /// The value comes from a dependency property.
    /// </summary>
    Dependency
}
