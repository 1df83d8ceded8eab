/*
 * Checks that geometry read back from trait data keeps its kind. A Grid3D round-tripped through
 * SerializeGrid and DeserializeGeometry comes back as a Grid3D. A geospatial value with no GeoJSON
 * text is rebuilt from its trait's value type instead.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Gis.Geometry;

namespace DorneBex.DataSync.IO.Tests;

public class GeospatialTraitDataExtensionsTests
{
    [Fact]
    public void A_serialized_grid_deserializes_as_a_grid()
    {
        var grid = new Grid3D(new Point3D(10.5, 45.25, 0), GridOriginType.BottomLeft, new Point3D(0.001, 0, 0), new Point3D(0, 0.002, 0), 3, 4, 1, 2, 0, 0.5);

        Assert.IsType<Grid3D>(grid.SerializeGrid().DeserializeGeometry());
    }

    [Fact]
    public void A_single_value_without_geojson_falls_back_to_the_trait_type()
    {
        var trait = new Trait("Location", DataType.GeoSpatial) { ValueType = (int)GeoSpatialValueTypes.Point };
        // Both text arguments are null, so only the coordinates and the trait's Point value type
        // are left to build a geometry from.
        var data = new GeoSpatialTraitData(trait, new GeospatialValue((string?)null, (string?)null, 10.5, 45.25, 10.5, 45.25));

        Assert.IsAssignableFrom<Point2D>(data.DeserializeGeometry(0));
    }
}
