/*
 * Checks that CancelCalibration on H2ChamberCalibration surfaces an IOException when its abort
 * cannot be written. CalibrationCommands is built over a VCG device whose command processor is
 * enabled but fails every Send. Before the cancel, it is given a TPDO3 reply from the gateway node
 * carrying the AwaitingSample state. The gage's system settings and plot data commands come from a
 * real H2GrainGage, while its calibration commands come from this CalibrationCommands.
 */
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.HSeriesGG.ChamberCalibration;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Devices.HSeriesGG.Tests;

public sealed class H2ChamberCalibrationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("h2-chamber").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task ACancelWhoseAbortFailsReportsTheFailure()
    {
        await using var gage = new H2GrainGage(Path.Combine(_root, "config"), Path.Combine(_root, "device"), new SerialPortProvider(NullLoggerFactory.Instance),
            new TimerProvider(NullLoggerFactory.Instance), new PythonScriptingService().CreateScriptRunner(), NullLoggerFactory.Instance);
        // A CAN port that is open but whose writes fail.
        var processor = StandIn.Create<IVCGCommandProcessor>(new()
        {
            ["get_IsEnabled"] = _ => true,
            ["Send"] = _ => ValueTask.FromException(new IOException("The CAN port write failed."))
        });
        var calibration = new CalibrationCommands(StandIn.Create<IVCGDevice>(new() { ["get_CommandProcessor"] = _ => processor }), NullLoggerFactory.Instance);
        // The state byte is taken from CalibrationCommands.State itself, so the reply follows that
        // enum's value.
        await calibration.ProcessReply(new CanDataReceivedEventArgs(CanData.CreateTpdo3Data([2, (byte)CalibrationCommands.State.AwaitingSample, 0], VCG.VCG.GatewayNodeId)));
        var commands = StandIn.Create<IH2VCGCommands>(new()
        {
            ["get_Calibration"] = _ => calibration,
            ["get_SystemSettings"] = _ => gage.Commands.SystemSettings,
            ["get_H2PlotData"] = _ => gage.Commands.H2PlotData
        });
        // Only Commands is handled on the gage object; the service provider and dispatcher have no
        // handlers, and the plugin configuration has an empty manifest and version 3.0.
        var calibrator = new H2ChamberCalibration(StandIn.Create<IH2GrainGage>(new() { ["get_Commands"] = _ => commands }),
            StandIn.Create<IServiceProvider>([]), new PluginConfiguration(new PluginManifest(), null!, new Version(3, 0)),
            StandIn.Create<IAsyncDispatcher>([]), NullLoggerFactory.Instance);

        // CancelCalibration is passed as a method group, so the assertion runs it and requires the
        // write's IOException itself, not a wrapped exception or none.
        await Assert.ThrowsAsync<IOException>(calibrator.CancelCalibration);
    }
}
