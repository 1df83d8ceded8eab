namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Member names are upper case, apparently to match the command text sent to the device.
/// </summary>
public enum JDiffXCommandTypes
{
    // ReSharper disable InconsistentNaming
    AVAILABLE,
    EXCLUDE,
    INCLUDE,
    SOURCE,
    TYPE
    // ReSharper restore InconsistentNaming
}
