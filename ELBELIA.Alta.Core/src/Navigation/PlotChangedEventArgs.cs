using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.Navigation
{
    /// <summary>
    /// Raised when the navigator moves to another plot; the handlers are awaited.
    /// </summary>
    public class PlotChangedEventArgs : AsyncEventArgs
    {
        public PlotChangedEventArgs( bool isLocationChange, PlotPosition currentObserverPlot )
        {
            IsLocationChange = isLocationChange;
            CurrentObserverPlot = currentObserverPlot;
        }

        public PlotPosition CurrentObserverPlot { get; }
        public bool IsLocationChange { get; init; }
    }
}
