/*
 * Checks that when a grain measurer's Tare fails, TareCommand passes the exception on and
 * RunningTare ends false. The measurer is written into the view model's private _grainMeasurer
 * field through reflection. ITarableGrainMeasurer joins the two device interfaces so that one
 * StandIn object serves as both.
 */
using System.Reflection;
using DorneBex.Mvvm;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Alta.Core.Tests;

public class MoistureCurveEditViewModelTests
{
    public interface ITarableGrainMeasurer : IGrainMeasurer, ITarableDevice;

    [Fact]
    public async Task AFailedTareLeavesTheTareNoLongerRunning()
    {
        using var viewModel = new MoistureCurveEditViewModel(StandIn.Create<IAsyncDispatcher>([]), NullLoggerFactory.Instance);
        var gauge = StandIn.Create<ITarableGrainMeasurer>(new() { ["Tare"] = _ => Task.FromException(new InvalidOperationException()) });
        // The field is matched by its name string, so if it is renamed GetField returns null and
        // SetValue throws.
        typeof(MoistureCurveEditViewModel).GetField("_grainMeasurer", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(viewModel, gauge);

        await Assert.ThrowsAsync<InvalidOperationException>(() => viewModel.TareCommand.ExecuteAsync(null));

        Assert.False(viewModel.RunningTare);
    }
}
