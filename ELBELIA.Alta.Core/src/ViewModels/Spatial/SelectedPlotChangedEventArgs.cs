/*
 * Carries the plot positions before and after a selection change; the constructor takes the
 * previous position first, then the newly selected one.
 */
using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.ViewModels.Spatial;

public class SelectedPlotChangedEventArgs : AsyncEventArgs
{
    #region Constructors

    public SelectedPlotChangedEventArgs(PlotPosition previous, PlotPosition selectedPlot)
    {
        PreviousPlot = previous;
        NewPlot = selectedPlot;
    }

    #endregion

    #region Properties

    public PlotPosition NewPlot { get; }

    public PlotPosition PreviousPlot { get; }

    #endregion
}
