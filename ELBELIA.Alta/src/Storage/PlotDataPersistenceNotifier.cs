using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Storage;

/// <summary>
/// Where the harvest screen and the device plugins listen for plot, cycle and sub-cycle data being
/// saved. Nothing in the program saves through it yet, so the events are not raised.
/// </summary>
public sealed class PlotDataPersistenceNotifier : IPlotDataPersistenceNotifier
{
    public event EventHandler<PlotDataSavedEventArgs>? PlotDataSaved;

    public event EventHandler<CycleDataSavedEventArgs>? CycleDataSaved;

    public event EventHandler<SubCycleDataSavedEventArgs>? SubCycleDataSaved;
}
