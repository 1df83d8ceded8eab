/*
 * Checks that a Python script with a syntax error fails in two ways at once. The awaited execution
 * throws a DeviceScriptException, and CustomScriptCompleted reports a Failed status carrying that
 * same exception object.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;

namespace ELBELIA.Devices.Tests;

public class DeviceScriptTests
{
    [Fact]
    public async Task ScriptWithSyntaxErrorFailsWithDeviceScriptException()
    {
        var runner = new PythonScriptingService().CreateScriptRunner();
        // RunContinuationsAsynchronously keeps the test's continuation from running inside the
        // runner's event raise.
        var completed = new TaskCompletionSource<ScriptCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        runner.CustomScriptCompleted += (_, e) => completed.TrySetResult(e);

        var execution = runner.QueueCustomScript("def broken(:\n    pass\n");

        var ex = await Assert.ThrowsAsync<DeviceScriptException>(async () => await execution);
        Assert.Contains("SyntaxError", ex.Message);
        // The ten second bound fails the test if the completion event is never raised.
        var args = await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(DeviceScriptStatus.Failed, args.ScriptStatus);
        Assert.Same(ex, args.Exception);
        await runner.DisposeAsync();
    }
}
