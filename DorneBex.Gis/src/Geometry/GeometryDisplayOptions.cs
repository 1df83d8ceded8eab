/*
 * Bit flags choosing which parts a geometry display string includes.
 */
namespace DorneBex.Gis.Geometry;

[Flags]
public enum GeometryDisplayOptions
{
    None = 0,
    IncludeAxis1 = 0x1,
    IncludeAxis2 = 0x2,
    IncludeElevation = 0x4,
    IncludeLineBreaks = 0x8,
    IncludeZone = 0x10,
    IncludeAxisLabel = 0x20,
    IncludeUnits = 0x40,
    /// <summary>
    /// Default is 0x7F, every option set; None sets none of them.
    /// </summary>
    Default = IncludeAxis1 | IncludeAxis2 | IncludeElevation | IncludeLineBreaks | IncludeZone | IncludeAxisLabel | IncludeUnits
}
