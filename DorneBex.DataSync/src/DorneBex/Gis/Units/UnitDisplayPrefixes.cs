using System.Diagnostics.CodeAnalysis;

namespace DorneBex.Gis.Units;

/// <summary>
/// Text put in front of measurement values when they are shown. The trailing colon and space are
/// part of each prefix.
/// </summary>
[ExcludeFromCodeCoverage]
internal static class UnitDisplayPrefixes
{
	// Prefix for string showing distance measurement
	public const string DistanceDefaultPrefix = "distance: ";

    // Prefix for string showing area measurement
    public const string AreaDefaultPrefix = "area: ";

    // Prefix for string showing polygon perimeter measurement
    public const string PerimeterDefaultPrefix = "perimeter: ";
}
