/*
 * Collects the GeoPackage table names, the related-tables extension names with its media relation,
 * and the WGS 84 SRID, so GeoPackage queries share one spelling of each.
 */
using System.Diagnostics.CodeAnalysis;

namespace DorneBex.DataSync.GeoPackage;

[ExcludeFromCodeCoverage(Justification = "static declarations")]
public static class GeoPackageConstants
{
    public const string ContentsTable = "gpkg_contents";
    public const string ColumnsTable = "gpkg_geometry_columns";
    public const string SpatialRefTable = "gpkg_spatial_ref_sys";
    public const string ExtensionsTable = "gpkg_extensions";
    /// <summary>
    /// EPSG code for WGS 84 geographic coordinates.
    /// </summary>
    public const int Wgs84Srid = 4326;

    public const string RelationsTable = "gpkgext_relations";
    public const string RelatedTablesExtensionName = "gpkg_related_tables";
    public const string RelatedTablesLegacyExtensionName = "related_tables";
    public const string MediaRelationName = "media";
}
