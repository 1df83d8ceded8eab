/*
 * Checks that EcuEmulatorViewModel stops mirroring the CCI module's IsIdle once disposed. A real
 * H2GrainGage is built in a temporary folder and handed to the view model through StandIn objects
 * as the active plot collector. After Dispose the test sets the module's IsIdle to the opposite of
 * the view model's value and waits for DevicePropertyChanged. It then expects the two values to
 * differ.
 */
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.HSeriesGG.ViewModels;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Devices.HSeriesGG.Tests;

public sealed class EcuEmulatorViewModelTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("h2-ecu").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task ADisposedViewModelNoLongerFollowsTheCci()
    {
        await using var gage = new H2GrainGage(Path.Combine(_root, "config"), Path.Combine(_root, "device"), new SerialPortProvider(NullLoggerFactory.Instance),
            new TimerProvider(NullLoggerFactory.Instance), new PythonScriptingService().CreateScriptRunner(), NullLoggerFactory.Instance);
        var plotCollectors = StandIn.Create<IPlotCollectorPluginFacade>(new() { ["get_ActivePlotCollectorInterface"] = _ => gage });
        var plugins = StandIn.Create<IPluginsFacade>(new() { ["get_PlotCollectors"] = _ => plotCollectors });
        var accessor = StandIn.Create<IPluginAccessor>(new() { ["get_Plugins"] = _ => plugins });
        var viewModel = new EcuEmulatorViewModel(accessor, NullLogger<EcuEmulatorViewModel>.Instance);

        var changed = new TaskCompletionSource();
        gage.CciModule.DevicePropertyChanged += (_, _) => changed.TrySetResult();

        viewModel.Dispose();
        gage.CciModule.IsIdle = !viewModel.IsIdle;
        // The wait ends once the module has raised DevicePropertyChanged for the new value, or
        // fails after five seconds.
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.NotEqual(gage.CciModule.IsIdle, viewModel.IsIdle);
    }
}
