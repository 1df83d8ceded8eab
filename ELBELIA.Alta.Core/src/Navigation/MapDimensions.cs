/*
 * Holds the start and end plot positions that bound a map; both can be set after construction.
 */
namespace ELBELIA.Alta.Navigation
{
    using ELBELIA.Alta.Map;

    public class MapDimensions
    {
        public MapDimensions( PlotPosition startPosition, PlotPosition endPosition )
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
        }

        public MapDimensions( PlotPosition endPosition )
        {
            this.EndPosition = endPosition;
            // The one-argument form defaults the start to PlotPosition(1, 1).
            this.StartPosition = new PlotPosition( 1, 1 );
        }

        public PlotPosition EndPosition { get; set; }

        public PlotPosition StartPosition { get; set; }
    }
}
