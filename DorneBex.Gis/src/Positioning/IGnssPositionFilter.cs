/*
 * Filter takes a GnssPosition and returns a GnssPositionFilterResult for it.
 */
namespace DorneBex.Gis.Positioning;

public interface IGnssPositionFilter
{
    GnssPositionFilterResult Filter(GnssPosition position);
}
