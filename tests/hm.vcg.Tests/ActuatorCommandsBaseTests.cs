/*
 * Runs the H2 grain gage with its emulator and sends one actuator's state packets straight to
 * ActuatorCommands.ProcessReply, so the test chooses each state change that a cycle waits for.
 * InitializeAsync writes scripts holding only a comment line, plus an Initialization.py that calls
 * h2.initialize(). It then builds the device in a fresh temporary root and enables it.
 * DisposeAsync undoes these steps in reverse order.
 */
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using ELBELIA.Devices;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace hm.vcg.Tests;

/// <summary>
/// A gateway actuator of the H2 grain gage with EnableEmulator set, fed its state packets by hand.
/// </summary>
public sealed class ActuatorCommandsBaseTests : IAsyncLifetime
{
    private static readonly string[] ScriptNames =
    [
        "Plot.py", "Strip.py", "Flush.py", "LeftPlot.py", "LeftStrip.py", "LeftFlush.py", "RightPlot.py", "RightStrip.py",
        "RightFlush.py", "CollectionSetup.py", "Calibration.py", "Tare.py", "GleanStart.py", "GleanStop.py"
    ];

    private readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(_ => { });
    private readonly string _root = Directory.CreateTempSubdirectory("h2-actuator").FullName;
    private H2GrainGage _device = null!;

    public async Task InitializeAsync()
    {
        var scripts = Directory.CreateDirectory(Path.Combine(_root, "device", "Scripts")).FullName;
        foreach (var name in ScriptNames)
            await File.WriteAllTextAsync(Path.Combine(scripts, name), $"# {name}\n");
        await File.WriteAllTextAsync(Path.Combine(scripts, "Initialization.py"), "# Initialization.py\nh2.initialize()\n");

        _device = new H2GrainGage(Path.Combine(_root, "config"), Path.Combine(_root, "device"), new SerialPortProvider(_loggerFactory),
            new TimerProvider(_loggerFactory), new PythonScriptingService().CreateScriptRunner(), _loggerFactory)
        {
            EnableEmulator = true
        };
        // Enable is bounded at 30 seconds, so a stuck initialization fails the test instead of
        // hanging it.
        await _device.Enable().WaitAsync(TimeSpan.FromSeconds(30));
    }

    public async Task DisposeAsync()
    {
        // The device is disabled and disposed before the logger factory it logs through, and the
        // temporary root is deleted last.
        await _device.Disable();
        await _device.DisposeAsync();
        _loggerFactory.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task CycleRunsItsSecondLegWhenTheModuleReportsTheMoveUnderway()
    {
        var actuator = _device.Commands.ActuatorCommands.Get(1);
        // A Close report sets a known starting state before Cycle is called.
        await Report(actuator, VCGActuatorState.Close);

        var cycle = actuator.Cycle();
        await Report(actuator, VCGActuatorState.Opening);
        await Report(actuator, VCGActuatorState.Open);
        // WhenAny waits at most 100 ms without throwing; after Opening and Open the cycle must
        // still be pending, because its closing leg has not been reported.
        await Task.WhenAny(cycle, Task.Delay(100));
        Assert.False(cycle.IsCompleted);

        await Report(actuator, VCGActuatorState.Closing);
        await Report(actuator, VCGActuatorState.Close);
        // Closing then Close finish the second leg; WaitAsync fails the test if the cycle is not
        // done within one second.
        await cycle.WaitAsync(TimeSpan.FromSeconds(1));
    }

    private static async Task Report(ActuatorCommands actuator, VCGActuatorState state)
    {
        // A gateway actuator state packet: TPDO4 index 10, module, actuator, state, limit switches.
        byte[] data = [10, (byte)actuator.ModuleNumber, (byte)actuator.RelativeModuleActuatorNumber, (byte)state, 0];
        await actuator.ProcessReply(new CanDataReceivedEventArgs(CanData.CreateTpdo4Data(data, VCG.GatewayNodeId)));
    }
}
