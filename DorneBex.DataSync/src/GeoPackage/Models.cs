using System;
using System.Linq;
using SQLite;

namespace DorneBex.DataSync.GeoPackage;

[Table("gpkgext_relations")]
public class GeoPackageExtRelation
{
    /// <summary>
    /// SQLite assigns the id on insert, so a new row should leave it at 0.
    /// </summary>
    [PrimaryKey, AutoIncrement, Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// Base name of the table include relation
    /// </summary>
    [NotNull, Column("base_table_name")]
    public string BaseTableName { get; set; }

    /// <summary>
    /// Related name of the table in the include relation
    /// </summary>
    [NotNull, Column("related_table_name")]
    public string RelatedTableName { get; set; }

    /// <summary>
    /// Relation name, to be chosen from the code list below (subsection named Relation Name)
    /// </summary>
    [NotNull, Column("relation_name")]
    public string RelationName { get; set; }

    /// <summary>
    /// Name of the mapping table of the relation
    /// </summary>
    [NotNull, Unique, Column("mapping_table_name")]
    public string MappingTableName { get; set; }
}

[Table("gpkg_geometry_columns")]
public class GeoPackageGeometryColumn
{
    /// <summary>
    /// Name of the feature table
    /// </summary>
    [NotNull, Column("table_name")]
    public string TableName { get; set; }

    /// <summary>
    /// Geometry column name
    /// </summary>
    [NotNull, Column("column_name")]
    public string ColumnName { get; set; }

    /// <summary>
    /// Geometry type name
    /// </summary>
    [NotNull, Column("geometry_type_name")]
    public string GeometryTypeName { get; set; }

    /// <summary>
    /// Spatial Reference System
    /// </summary>
    [Column("srs_id")]
    public int SrsId { get; set; }

    /// <summary>
    /// 0 = z values prohibited; 1 = z values mandatory; 2 = z values optional
    /// </summary>
    [Column("z")]
    public int Z { get; set; }

    /// <summary>
    /// 0 = m values prohibited; 1 = m values mandatory; 2 = m values optional
    /// </summary>
    [Column("m")]
    public int M { get; set; }
}

/// <summary>
/// Link between a Media table (and column) and one of:
///   * a base table's attachment column — single-value or JSON-array
///     (e.g. <c>point.photo</c>).
///   * a mapping table linking a base table to multiple media rows
///     (e.g. <c>site_photos</c>, which has <c>site_id</c> +
///     <c>photo_id</c> + optional <c>filename</c>).
/// </summary>
internal sealed record GeoPackageMediaRelation(
    string BaseTable,
    string MediaTable,
    string MappingTable,
    bool HasFilenameColumn);

/// <summary>
/// Encodes / decodes the synthetic attachment id for a media row.
/// </summary>
internal static class GeoPackageMediaAttachmentId
{
    /// <summary>
    /// Ordinal prefix that marks an id as pointing at a media row rather than an ordinary
    /// attachment.
    /// </summary>
    private const string Prefix = "rte:";

    /// <summary>
    /// The row id is written with the current culture's default long formatting, and TryParse reads
    /// it back the same way.
    /// </summary>
    public static string Encode(string mediaTable, long mediaRowId) =>
        Prefix + mediaTable + ":" + mediaRowId;

    /// <summary>
    /// Parses the form Encode produces. The table name is everything between the prefix and the
    /// last colon, so a table name holding a colon still parses. Example: "rte:site_photos:42"
    /// gives "site_photos" and 42.
    /// </summary>
    public static bool TryParse(string attachmentId, out string mediaTable, out long mediaRowId)
    {
        // Outputs are set before any early return, so a caller never sees unassigned values on
        // failure.
        mediaTable = string.Empty;
        mediaRowId = 0;
        if (attachmentId is null || !attachmentId.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var suffix = attachmentId.LastIndexOf(':');
        // A last colon at or before the prefix end means the table name is empty. "rte:" alone and
        // "rte::5" are both rejected.
        if (suffix <= Prefix.Length)
        {
            return false;
        }

        mediaTable = attachmentId.Substring(Prefix.Length, suffix - Prefix.Length);
        // A non-numeric or overflowing row id makes this return false with mediaRowId left at 0,
        // while mediaTable keeps the parsed name.
        return long.TryParse(attachmentId.Substring(suffix + 1), out mediaRowId);
    }
}

[Table("gpkg_spatial_ref_sys")]
public class GeoPackageSpatialRefSys
{
    [NotNull, Column("srs_name")]
    public string SrsName { get; set; }

    [Column("srs_id")]
    public int SrsId { get; set; }

    [NotNull, Column("organization")]
    public string Organization { get; set; }

    [Column("organization_coordsys_id")]
    public int OrganizationCoordSysId { get; set; }

    [NotNull, Column("definition")]
    public string Definition { get; set; }

    [Column("description")]
    public string Description { get; set; }
}

[Table("gpkg_contents")]
public class GeoPackageTable
{
    [NotNull, Column("data_type")]
    public string DataType { get; set; }

    [Column("description")]
    public string Description { get; set; }

    [Unique, Column("identifier")]
    public string Identifier { get; set; }

    /// <summary>
    /// Kept as text rather than DateTime, so the caller must supply the timestamp string format
    /// itself.
    /// </summary>
    [NotNull, Column("last_change")]
    public string LastChange { get; set; }

    /// <summary>
    /// Nullable so the extent can stay empty when no bounds are known.
    /// </summary>
    [Column("max_x")]
    public double? MaxX { get; set; }

    [Column("max_y")]
    public double? MaxY { get; set; }

    [Column("min_x")]
    public double? MinX { get; set; }

    [Column("min_y")]
    public double? MinY { get; set; }

    [Column("srs_id")]
    public int SrsId { get; set; }

    /// <summary>
    /// The table name is the key, so each table has at most one contents row and inserting the same
    /// name twice fails.
    /// </summary>
    [PrimaryKey, Column("table_name"), NotNull]
    public string TableName { get; set; }
}
