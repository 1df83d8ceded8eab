/*
 * Position filter that accepts every position, returning the shared Accepted result each time.
 */
namespace DorneBex.Gis.Positioning
{
    public sealed class PassthroughGnssPositionFilter : IGnssPositionFilter
    {
        public GnssPositionFilterResult Filter( GnssPosition position )
        {
            return GnssPositionFilterResult.Accepted;
        }
    }
}
