/*
 * Steps the weigh bucket calibration of an H2GrainGage through its states, with the gauge's
 * emulator enabled in place of a serial device. InitializeAsync writes one-line script files into
 * a temporary device folder, builds the gauge with a Python script runner and waits for Enable.
 * The test then hands each state to Step, which runs the transition and asserts the type of the
 * next state. DisposeAsync disables and disposes the device before it deletes the folder.
 */
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using ELBELIA.Devices.HSeriesGG.Calibration;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG.Tests;

/// <summary>
/// The weigh bucket calibration stepped through its states against the H2 gauge's in-process emulator.
/// </summary>
public sealed class WeighBucketCalibrationTests : IAsyncLifetime
{
    /// <summary>
    /// Each of these is written as a file holding only a comment line; Initialization.py is written
    /// separately because it also calls h2.initialize().
    /// </summary>
    private static readonly string[] ScriptNames =
    [
        "Plot.py", "Strip.py", "Flush.py", "LeftPlot.py", "LeftStrip.py", "LeftFlush.py", "RightPlot.py", "RightStrip.py",
        "RightFlush.py", "CollectionSetup.py", "Calibration.py", "Tare.py", "GleanStart.py", "GleanStop.py"
    ];

    private readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(_ => { });
    private readonly string _root = Directory.CreateTempSubdirectory("h2-calibration").FullName;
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
        // WaitAsync throws a TimeoutException after 30 seconds, so an enable that never finishes
        // fails the setup.
        await _device.Enable().WaitAsync(TimeSpan.FromSeconds(30));
    }

    public async Task DisposeAsync()
    {
        // The device is disabled before it is disposed, and the temporary folder is deleted last.
        await _device.Disable();
        await _device.DisposeAsync();
        _loggerFactory.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task WeightCalibrationStepsFromEmptyThroughBothSidesToTheNewCoefficients()
    {
        var calibration = new GatewayWeightCalibration(_device, _loggerFactory);
        var start = Assert.IsType<GatewayWeightCalibration.WeightCalibrationStartState>(calibration.StartCalibration());
        // The calibration weight is set on the start state before its first transition.
        start.CalibrationWeightProperty.SetValue(1000.0);

        var empty = await Step<GatewayWeightCalibration.CalibrateEmptyState>(start);
        var left = await Step<GatewayWeightCalibration.LeftCalibrationState>(empty);
        var right = await Step<GatewayWeightCalibration.RightCalibrationState>(left);
        var coefficients = await Step<GatewayWeightCalibration.NewCoefficientsState>(right);
        // The coefficients state is initialized before it is asked to move on to the remove-weight
        // state.
        await coefficients.Initialize();
        var remove = await Step<GatewayWeightCalibration.RemoveWeightState>(coefficients);

        // Remove weight is the last state: it offers no further transition.
        Assert.False(remove.CanTransition);
    }

    private static async Task<T> Step<T>(Alta.Calibration.CalibrationState state)
    {
        var transition = await state.Transition(CancellationToken.None);
        // A null error message means the transition succeeded, so only then is the next state's
        // type checked.
        Assert.Null(transition.ErrorMessage);
        return Assert.IsType<T>(transition.NextState);
    }
}
