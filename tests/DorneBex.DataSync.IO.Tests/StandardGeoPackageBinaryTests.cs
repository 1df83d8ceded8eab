/*
 * Builds GeoPackage binary from a GeoJSON line value, reads it back with Read and checks two
 * header fields: an extent taken from the value's bounding numbers, and SRS id 4326.
 */
using DorneBex.DataSync.IO.GeoPackage;
using DorneBex.DataSync.Model.TraitData;

namespace DorneBex.DataSync.IO.Tests;

public class StandardGeoPackageBinaryTests
{
    private static readonly GeospatialValue Line =
        new("""{"type":"LineString","coordinates":[[10.5,45.25],[10.75,45.5]]}""", (string?)null, 10.5, 45.25, 10.75, 45.5);

    [Fact]
    public void Create_writes_the_bounding_box_as_the_header_extent()
    {
        var extent = StandardGeoPackageBinary.Read(StandardGeoPackageBinary.Create(Line)!).Header.Extent;

        // The extent is compared in MinX, MaxX, MinY, MaxY order, so the expected tuple
        // interleaves the numbers given to the value.
        Assert.Equal((10.5, 10.75, 45.25, 45.5), (extent.MinX, extent.MaxX, extent.MinY, extent.MaxY));
    }

    [Fact]
    public void Create_stamps_the_wgs84_srs_id()
    {
        var header = StandardGeoPackageBinary.Read(StandardGeoPackageBinary.Create(Line)!).Header;

        Assert.Equal(4326, header.SrsId);
    }
}
