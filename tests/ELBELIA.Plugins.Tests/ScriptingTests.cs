using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using ELBELIA.Plugins.Scripting;

namespace ELBELIA.Plugins.Tests;

/// <summary>
/// The script helpers and the device script runner, on the IronPython engine the programs use.
/// </summary>
public class ScriptingTests
{
    [Fact]
    public async Task MapLookupThatNeverAnswersEndsAtItsTimeoutInsteadOfBlockingTheScript()
    {
        var extractor = new ScriptMapDataExtractor(StandIn.Create<IMapDataExtractor>(new()
        {
            ["GetIdentifierValue"] = _ => new ValueTask<string>(new TaskCompletionSource<string>().Task),
        }));

        // The lookup allows 5000 ms plus padding; a lookup still blocked well after that has hung.
        var lookup = Task.Run(() => extractor.get_identifier_value("Plot", 1, 2));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => lookup.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task DeviceScriptStaysQueuedWhileASecondRequestOfItsTypeWaits()
    {
        var runner = new PythonScriptingService().CreateScriptRunner();
        runner.LoadDeviceScript(DeviceScriptType.Tare, "x = 1\n");
        var secondStarting = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var release = new ManualResetEventSlim();
        int starts = 0;
        runner.DeviceScriptStarting += (_, _) =>
        {
            if (Interlocked.Increment(ref starts) == 2)
            {
                secondStarting.TrySetResult();
                release.Wait(TimeSpan.FromSeconds(20));
            }
        };

        var first = runner.QueueDeviceScript(DeviceScriptType.Tare);
        var second = runner.QueueDeviceScript(DeviceScriptType.Tare);
        await first;
        await secondStarting.Task.WaitAsync(TimeSpan.FromSeconds(20));

        // The first request has finished; the second one of the same type has not.
        Assert.True(runner.HasRunningOrQueuedDeviceScript(DeviceScriptType.Tare));

        release.Set();
        await second;
        Assert.False(runner.HasRunningOrQueuedDeviceScript(DeviceScriptType.Tare));
        await runner.DisposeAsync();
    }
}
