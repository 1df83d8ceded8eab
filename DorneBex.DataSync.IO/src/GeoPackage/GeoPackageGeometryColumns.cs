/*
 * Maps one row of gpkg_geometry_columns for sqlite-net, tying a table's geometry column to its
 * type name, reference system and z/m settings.
 */
using SQLite;

namespace DorneBex.DataSync.IO.GeoPackage;

[Table("gpkg_geometry_columns")]
public class GeoPackageGeometryColumns
{
    [Column("column_name")]
    [NotNull]
    public string ColumnName { get; set; } = null!;

    [NotNull]
    [Column("geometry_type_name")]
    public string GeometryTypeName { get; set; } = null!;

    /// <summary>
    /// M and Z are plain ints; no primary key is declared on this mapping.
    /// </summary>
    [NotNull]
    [Column("m")]
    public int M { get; set; }

    [NotNull]
    [Column("srs_id")]
    public int SrsId { get; set; }


    [NotNull]
    [Column("table_name")]
    public string TableName { get; set; } = null!;

    [NotNull]
    [Column("z")]
    public int Z { get; set; }
}
