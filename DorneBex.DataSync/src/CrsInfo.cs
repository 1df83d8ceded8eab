using System.Buffers.Binary;

namespace DorneBex.DataSync;

/// <summary>
///     The coordinate reference system (CRS) information for GeoJSON.
/// </summary>
/// <param name="Name">the name</param>
/// <param name="WKT">The well-known text representation of the projection</param>
/// <param name="SRID">The integer representation of the projection</param>
public record CrsInfo(string Name, string WKT, int SRID);
