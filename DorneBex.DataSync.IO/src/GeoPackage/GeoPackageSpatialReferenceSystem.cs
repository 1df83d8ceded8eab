/*
 * Maps one row of gpkg_spatial_ref_sys for sqlite-net, holding a reference system's id, name,
 * organization code and definition text.
 */
using SQLite;

namespace DorneBex.DataSync.IO.GeoPackage;

[Table("gpkg_spatial_ref_sys")]
public class GeoPackageSpatialReferenceSystem
{
    [NotNull, Column("srs_name")]
    public string Name { get; set; } = null!;

    /// <summary>
    /// SrsId is the primary key, so each id may appear in only one row.
    /// </summary>
    [PrimaryKey, NotNull]
    [Column("srs_id")]

    public int SrsId { get; set; }

    [NotNull]
    [Column("organization")]
    public string Organization { get; set; } = null!;

    [NotNull]
    [Column("organization_coordsys_id")]
    public long OrganizationId { get; set; }

    [NotNull, Column("definition")]
    public string Definition { get; set; } = null!;

    [Column("Description")]
    public string? Description { get; set; }
}
