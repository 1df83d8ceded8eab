using System.Runtime.CompilerServices;

namespace DorneBex.Gis.CoordinateSystems;

/// <summary>
/// Describes a coordinate reference system from the EPSG database,
/// including its numeric SRID, human-readable name, and associated authority.
/// </summary>
/// <param name="Srid">The EPSG or well-known SRID code.</param>
/// <param name="Name">The human-readable name of the coordinate reference system.</param>
/// <param name="Authority">The authority that defines the coordinate reference system (e.g., "EPSG").</param>
/// <param name="Description">An optional description or scope of the coordinate reference system.</param>
/// <param name="Wkt">The OGC WKT definition of the coordinate reference system.</param>
public record CoordinateSystemInfo( int Srid, string Name, string Authority, string Description, string Wkt );
