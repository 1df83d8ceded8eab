/*
 * Optional placement adjustments for an image layer: rotation, metre offsets, ground control
 * points and source file name.
 */
using DorneBex.DataSync.Georeferencing;

namespace DorneBex.DataSync;

public record ImageLayerMetaData
{
    public double? Rotation { get; init; }
    public double? XOffsetMeters { get; init; }
    public double? YOffsetMeters { get; init; }
    public IReadOnlyList<GroundControlPoint>? GeoreferencingGcps { get; init; }
    public string? OriginalImageFileName { get; init; }
}
