/*
 * Maps each of this plugin's view model types to the view type that displays it, by calling
 * Register on the supplied view factory once for each pair.
 */
using ELBELIA.Alta;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using ELBELIA.Devices.HSeriesGG.Views;
using DorneBex.Mvvm;

namespace ELBELIA.Devices.HSeriesGG;

public class HMHSeriesGGPluginViewRegisterer : IViewRegisterer
{
    public void RegisterViews(IViewFactory viewFactory)
    {
        // top level
        viewFactory.Register<ActuatorControlsViewModel, ActuatorControlsView>();

        // secondary level
        viewFactory.Register<ChamberCalibrationCycleViewModel, ChamberCalibrationCycleView>();
        viewFactory.Register<CycleDataQuadViewModel, CycleDataQuadView>();
        viewFactory.Register<DebugStreamingDiagnosticViewModel, DebugStreamingDiagnosticView>();
        viewFactory.Register<EcuEmulatorViewModel, EcuEmulatorView>();
    }
}
