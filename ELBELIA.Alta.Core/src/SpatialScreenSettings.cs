/*
 * Names the spatial attribute for each of four quadrants plus a main attribute.
 */
namespace ELBELIA.Alta
{
    public record SpatialScreenSettings(string Quad1SpatialAttribute, string Quad2SpatialAttribute, string Quad3SpatialAttribute, string Quad4SpatialAttribute, string MainSpatialAttribute);
}
