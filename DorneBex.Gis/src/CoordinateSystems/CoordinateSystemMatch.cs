using System.Runtime.CompilerServices;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Represents a single coordinate system match from a name search,
/// containing the matched SRID and CRS name.
/// </summary>
/// <param name="Srid">The matched coordinate system identifier (SRID).</param>
/// <param name="Name">The coordinate reference system name associated with the match.</param>
public readonly record struct CoordinateSystemMatch( long Srid, string Name );
