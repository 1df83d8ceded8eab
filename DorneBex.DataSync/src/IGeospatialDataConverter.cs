using DorneBex.DataSync.Model.TraitData;
using Microsoft.Extensions.Logging;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync;

/// <summary>
/// Represents a class that converts spatial data between well-known binary and the Uinta
/// packed geospatial format. The conversion is CRS-aware: when the Geometry Service is
/// configured, geometry is transformed into the project tag format's CRS on export
/// (and back on import). When no geometry service has been configured (for example,
/// reading from an attachment export definition file on the cloud server) it returns
/// null and the default packed format is used, as this implementation and Uinta Reports
/// all need to support both formats.
/// </summary>
public interface IGeospatialDataConverter
{
    /// <summary>
    /// Converts a byte array containing geospatial data (packed or wkb) to an array of
    /// <see cref="GeospatialValue"/> items. The caller (e.g. <see cref="GeoSpatialTraitData"/>) specifies
    /// the data type for data from sources other than the libraries (e.g. PointPackedCoordinates).
    /// </summary>
    /// <param name="rawValue">The <see cref="GeoSpatialTraitData"/>'s raw value.</param>
    /// <param name="valueType">The <see cref="GeoSpatialTraitData"/>'s ValueType; passed in here from the caller.</param>
    Task<GeospatialValue[]> Convert(byte[] rawValue, GeoSpatialValueTypes? valueType);

    /// <summary>
    /// Attempts to convert the raw specified <see cref="GeoSpatialTraitData"/> to WKB, if already in
    /// WKB format. If it is encoded in packed format, it returns false.
    /// </summary>
    /// <param name="traitData">The <see cref="GeoSpatialTraitData"/> to convert.</param>
    /// <param name="wkb">Out parameter containing the WKB.</param>
    /// <returns>True if the <see cref="GeoSpatialTraitData"/> already contained WKB.</returns>
    bool TryConvertToWkb(GeoSpatialTraitData traitData, out byte[]? wkb);

    /// <summary>
    /// Checks whether the given SRID is a coordinate system supported by the Geometry Service.
    /// </summary>
    Task<bool> IsCoordinateSystemSupported(int srid);

    /// <summary>
    /// Gets the SRID of the coordinate system geometry is transformed into when exported,
    /// or null when no geometry service / CRS is configured and the default packed format is used.
    /// </summary>
    int? TargetSrid { get; }

    /// <summary>
    /// Gets the coordinate system the converter transforms geometry into on export, as WKT
    /// for the SpatialReference's WKT field tag, or null when no CRS is configured.
    /// </summary>
    Task<CrsInfo?> GetTargetSridWkt();
}
