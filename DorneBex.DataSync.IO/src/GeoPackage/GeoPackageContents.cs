/*
 * Maps one row of the gpkg_contents table for sqlite-net, with one row per content table and its
 * optional bounds and reference system.
 */
using SQLite;

namespace DorneBex.DataSync.IO.GeoPackage;

// Use the recomended schemas, but don't enforce them on import
[Table("gpkg_contents")]
public class GeoPackageContents
{
    /// <summary>
    /// Primary key, so inserting a second row with the same table name fails.
    /// </summary>
    [PrimaryKey, NotNull, Column("table_name")]
    public string TableName { get; set; } = null!;

    [Column("data_type")]
    [NotNull]
    public string DataType { get; set; } = null!;

    [Unique, Column("identifier")]
    public string? Identifier { get; set; }

    [Column("description")]
    public string? Description { get; set; }
    /// <summary>
    /// Stored as text; the mapping itself does not parse or check its format.
    /// </summary>
    [NotNull, Column("last_change")]
    public string LastChange { get; set; } = null!;

    /// <summary>
    /// Each bound is nullable, so a row may carry no extent at all.
    /// </summary>
    [Column("min_x")]
    public double? MinX { get; set; }

    [Column("min_y")]
    public double? MinY { get; set; }

    [Column("max_x")]
    public double? MaxX { get; set; }

    [Column("max_y")]
    public double? MaxY { get; set; }


    /// <summary>
    /// A non-nullable int, so an unset value is stored as 0.
    /// </summary>
    [Column("srs_id")]
    public int SrsId { get; set; }
}
