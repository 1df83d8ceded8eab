/*
 * Round-trips one gpkg_geometry_columns row through the GeoPackageGeometryColumn mapping with
 * sqlite-net: the row is read, the table is emptied and the mapped object is inserted again. The
 * value 2 in z and m, which GeoPackage uses for optional, must come back unchanged.
 */
using DorneBex.DataSync.GeoPackage;

namespace DorneBex.DataSync.Tests;

public sealed class GeoPackageGeometryColumnTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("gpkgcolumns").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Optional_z_and_m_stay_optional_when_a_row_is_read_and_written_back()
    {
        using var db = new SQLite.SQLiteConnection(Path.Combine(_folder, "sites.gpkg"));
        db.Execute("create table gpkg_geometry_columns (table_name TEXT NOT NULL, column_name TEXT NOT NULL, geometry_type_name TEXT NOT NULL, srs_id INTEGER NOT NULL, z TINYINT NOT NULL, m TINYINT NOT NULL)");
        db.Execute("insert into gpkg_geometry_columns values ('sites', 'geom', 'POINT', 4326, 2, 2)");

        var column = db.Table<GeoPackageGeometryColumn>().Single();
        // Emptying the table first leaves only the written-back row, so the scalar selects below
        // cannot read the original one.
        db.Execute("delete from gpkg_geometry_columns");
        db.Insert(column);

        Assert.Equal(2, db.ExecuteScalar<int>("select z from gpkg_geometry_columns"));
        Assert.Equal(2, db.ExecuteScalar<int>("select m from gpkg_geometry_columns"));
    }
}
