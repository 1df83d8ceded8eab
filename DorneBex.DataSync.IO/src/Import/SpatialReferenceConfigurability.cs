namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Indicates how a provider or top-level source consumes spatial reference service instances supplied by a caller.
/// </summary>
public enum SpatialReferenceConfigurability
{
    /// <summary>
    /// The source does not accept externally provided spatial reference services.
    /// </summary>
    None,
    /// <summary>
    /// The source requires a fixed spatial reference configuration.
    /// </summary>
    Fixed,
    /// <summary>
    /// The source allows user defined spatial reference services.
    /// </summary>
    UserDefined
}
