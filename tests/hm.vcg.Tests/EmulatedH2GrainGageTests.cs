/*
 * Drives a real H2GrainGage through its emulated modules and reaches the emulated gateway through
 * the Gateway property to set or read the values the device exchanges with it. Each test gets a
 * new temporary root, scripts holding only a comment line and an enabled device, which
 * DisposeAsync disables, disposes and deletes. Tests cover enabling, settings written and queried,
 * harvest cycles read by PollPlotValue, script-driven tare, firmware image checks, command
 * timeouts and SDO aborts. WriteFirmware builds tagged firmware files, and PersistCountingGage
 * counts PersistSettings calls without enabling a device.
 */
using System.Diagnostics;
using System.Reflection;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Firmware;
using ELBELIA.Devices.Scripting;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Emulator;
using ELBELIA.Devices.VCG.Emulator.H2;
using Microsoft.Extensions.Logging;
using static ELBELIA.Devices.VCG.VCG;

namespace hm.vcg.Tests;

/// <summary>
/// The H2 grain gage with EnableEmulator set, talking to its in-process emulator.
/// </summary>
public sealed class EmulatedH2GrainGageTests : IAsyncLifetime
{
    private static readonly string[] ScriptNames =
    [
        "Plot.py", "Strip.py", "Flush.py", "LeftPlot.py", "LeftStrip.py", "LeftFlush.py", "RightPlot.py", "RightStrip.py",
        "RightFlush.py", "CollectionSetup.py", "Calibration.py", "Tare.py", "GleanStart.py", "GleanStop.py"
    ];

    private readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(_ => { });
    private readonly string _root = Directory.CreateTempSubdirectory("h2-emulated").FullName;
    private H2GrainGage _device = null!;

    /// <summary>
    /// The cast holds only while EnableEmulator is set, as InitializeAsync does; it exposes the
    /// gateway module whose fields the tests set and read.
    /// </summary>
    private EmulatedGatewayModule Gateway => ((H2GrainGageEmulator)_device.CanPortImplementation).Gateway;

    public async Task InitializeAsync()
    {
        // The device copies its default scripts from the device root; initialization runs through
        // the script, as a shipped Initialization.py does.
        var scripts = Directory.CreateDirectory(Path.Combine(_root, "device", "Scripts")).FullName;
        foreach (var name in ScriptNames)
            await File.WriteAllTextAsync(Path.Combine(scripts, name), $"# {name}\n");
        await File.WriteAllTextAsync(Path.Combine(scripts, "Initialization.py"), "# Initialization.py\nh2.initialize()\n");

        _device = new H2GrainGage(Path.Combine(_root, "config"), Path.Combine(_root, "device"), new SerialPortProvider(_loggerFactory),
            new TimerProvider(_loggerFactory), new PythonScriptingService().CreateScriptRunner(), _loggerFactory)
        {
            EnableEmulator = true
        };
        await _device.Enable().WaitAsync(TimeSpan.FromSeconds(30));
    }

    public async Task DisposeAsync()
    {
        await _device.Disable();
        await _device.DisposeAsync();
        _loggerFactory.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void EnableConnectsToTheEmulatedGaugeAndInitialisesIt()
    {
        Assert.True(_device.IsEnabled);
        Assert.Equal(NodeState.Operational, _device.Commands.Heartbeat.NodeState);
        Assert.False(_device.Commands.H2StateInfo.IsInitializing);
        // Module information and settings come from the emulated modules over SDO.
        Assert.Equal(new Version(7, 58, 255), _device.DspModule.FirmwareVersion.Version);
        Assert.Equal(DspNodeId, _device.DspModule.ModuleInfo.NodeId.Value);
        Assert.Equal(GrainGageType.Classic, _device.GrainGageType);
        Assert.Equal(Gateway.CompensatedChamberVolume, _device.Commands.TestWeightSensor.CompensatedChamberVolume.Value);
    }

    [Fact]
    public async Task WrittenSettingIsStoredOnTheGatewayAndReadBack()
    {
        var setting = _device.Commands.WeightSensor.EvacuationDelay;

        // Setting and storing are separate steps: the gateway holds 4200 only after
        // StorePropertyValue. Changing the gateway to 5300 and querying then checks the reverse
        // direction.
        await setting.SetValueAsync(4200);
        await setting.StorePropertyValue();
        Assert.Equal(4200, Gateway.EvacuationDelay);

        Gateway.EvacuationDelay = 5300;
        await setting.QueryPropertyValue();
        Assert.Equal(5300, setting.Value);
    }

    [Fact]
    public async Task MoistureTareWarningThresholdIsStoredInWholeHundredths()
    {
        var setting = _device.Commands.MoistureSensor.MoistureTareWarningThreshold;

        // 0.57 is stored as 0.57 × 100 = 57 on the gateway.
        await setting.SetValueAsync(0.57);
        await setting.StorePropertyValue();

        Assert.Equal(57, Gateway.MoistureTareWarningThreshold);
    }

    [Fact]
    public async Task InsertCountComesBackWhenTheGaugeLeavesGeneric()
    {
        var settings = _device.Commands.SystemSettings;
        // The gateway's new type reaches the device through the GrainGageType query after each
        // change. In Generic mode InsertCount is left out of the device's info, and back in
        // Classic it is listed in info and diagnostics again.
        Gateway.GrainGageType = GrainGageType.Generic;
        await settings.GrainGageType.QueryPropertyValue();
        Assert.False(_device.HasInfo(settings.InsertCount));

        Gateway.GrainGageType = GrainGageType.Classic;
        await settings.GrainGageType.QueryPropertyValue();

        Assert.Equal(GrainGageType.Classic, _device.GrainGageType);
        Assert.True(_device.HasInfo(settings.InsertCount));
        Assert.True(_device.HasDiagnostic(settings.InsertCount));
    }

    [Fact]
    public async Task HarvestCycleDeliversPlotData()
    {
        await _device.StartCollection();
        await _device.Cycle();

        // Plot values are polled because they arrive some time after Cycle returns.
        var weight = await PollPlotValue(_device.WeightDataSource);
        // The emulated load cells report 8 to 8.1 kg in the chamber's path; the plot carries grams.
        Assert.InRange(Convert.ToDouble(weight.Value), 8000, 8100);
        var moisture = await PollPlotValue(_device.MoistureDataSource);
        Assert.InRange(Convert.ToDouble(moisture.Value), 10, 10.1);
        Assert.False(_device.Commands.H2StateInfo.IsLeftPlotStarted);
    }

    [Fact]
    public async Task HarvestCycleAdvancesTheCycleNumber()
    {
        await _device.StartCollection();
        await _device.Cycle();

        await PollPlotValue(_device.WeightDataSource);
        // One completed cycle after StartCollection makes CurrentCycle 1.
        Assert.Equal(1, _device.CurrentCycle);
    }

    [Fact]
    public async Task ScriptTareWaitsForTheGatewayAndReadsTheNewTare()
    {
        var runner = _device.ScriptRunner;
        // A check sent straight after the tare is served, and leaves the tare as it is.
        var execution = runner.QueueCustomScript("h2.tare_all()\nh2.check_weight()",
            new ScriptVariable(ReservedScriptVariables.Device, _device),
            new ScriptVariable(ReservedScriptVariables.Logger, _loggerFactory.CreateScriptLogger()));

        // The whole script, tare plus check, must finish within 20 seconds.
        var watch = Stopwatch.StartNew();
        await execution;
        Assert.InRange(watch.Elapsed, TimeSpan.Zero, TimeSpan.FromSeconds(20));

        // The tare command completes only after the gateway's new tare values were read back.
        Assert.NotEqual(0f, Gateway.WeightTare);
        // Tare values are compared to three decimal places, and no control command may remain
        // pending once the script ends.
        Assert.Equal(Gateway.WeightTare, _device.Commands.WeightSensor.WeightTare.Value, 3);
        Assert.Empty(_device.Commands.H2ControlCommands.Pending);
    }

    [Fact]
    public async Task FirmwareInstallRefusesAnImageWithoutInfoTag()
    {
        var image = Path.Combine(_root, "broken.hex");
        // 400 hex digits with no :INFOTAG: marker; the installer must refuse the image with
        // InvalidFirmwareException and leave the device enabled.
        await File.WriteAllTextAsync(image, new string('F', 400));
        var installer = Assert.IsType<VCGFirmwareInstaller>(Assert.Single(_device.FirmwareInstallers));

        await Assert.ThrowsAsync<InvalidFirmwareException>(() => installer.Install(image, _device.GetHardwareModules().ToList(), H2GrainGage.FirmwareVersionRequirement.RequiredVersion));
        Assert.True(_device.IsEnabled);
    }

    [Fact]
    public async Task FirmwareImageWithAnOddHexDigitIsRefused()
    {
        // A legacy tag fills the first 120 characters; the hex data after it ends in half a byte.
        var tag = ":INFOTAG:Sun Mar 15 10:20:30 2020PROD:3MAJV:7MINV:58BDATE:Mar 15 2020BTIME:10:20:30BTYPE:1";
        // The spaces fill the tag up to 111 characters and the closing :INFOTAG: adds 9, making
        // exactly 120; "01020" then adds five hex digits, an odd count.
        tag += new string(' ', 120 - 9 - tag.Length) + ":INFOTAG:";
        var image = Path.Combine(_root, "odd.hex");
        await File.WriteAllTextAsync(image, tag + "01020");
        var installer = Assert.IsType<VCGFirmwareInstaller>(Assert.Single(_device.FirmwareInstallers));

        // GetFirmwareVersion alone must reject the image, without any install.
        Assert.Throws<InvalidFirmwareException>(() => installer.GetFirmwareVersion(image));
    }

    [Fact]
    public void ModuleFirmwareIsFoundInALaterDirectoryOfTheSameVersion()
    {
        var given = Directory.CreateDirectory(Path.Combine(_root, "given")).FullName;
        var dspOnly = Directory.CreateDirectory(Path.Combine(_root, "dsp-only")).FullName;
        var withActuator = Directory.CreateDirectory(Path.Combine(_root, "with-actuator")).FullName;
        // All three files carry the same version in their tags; only the target and build type
        // differ.
        WriteFirmware(Path.Combine(given, "dsp.enc"), FirmwareModuleTarget.DSP, 1);
        WriteFirmware(Path.Combine(dspOnly, "dsp.enc"), FirmwareModuleTarget.DSP, 1);
        WriteFirmware(Path.Combine(withActuator, "actuator.enc"), FirmwareModuleTarget.Actuator, 2);
        var installer = Assert.IsType<VCGFirmwareInstaller>(Assert.Single(_device.FirmwareInstallers));
        installer.AddSearchPath(dspOnly);
        installer.AddSearchPath(withActuator);

        var dsp = Path.Combine(given, "dsp.enc");
        // TryFindMatchingFirmware is private, so it is reached by reflection. Asked for Actuator
        // firmware matching the given DSP image, it must pass over dsp-only and find the file in
        // with-actuator, the later search path.
        var found = typeof(VCGFirmwareInstaller).GetMethod("TryFindMatchingFirmware", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(installer, [dsp, VCGFirmware.FromFile(dsp), FirmwareModuleTarget.Actuator, null]);

        Assert.Equal(FirmwareModuleTarget.Actuator, Assert.IsType<VCGFirmware>(found).Module);
    }

    [Fact]
    public async Task SkipSettingsRefreshKeepsSettingsFromBeingPersisted()
    {
        // This second gage is built without the emulator, with its own config folder, and is never
        // enabled; the test only needs OverrideSettings to run.
        await using var gage = new PersistCountingGage(Path.Combine(_root, "config2"), Path.Combine(_root, "device"), _loggerFactory)
        {
            SkipModuleValidation = true,
            SkipSettingsRefresh = true
        };

        await gage.Override();

        // With SkipSettingsRefresh set, OverrideSettings must not reach PersistSettings even once.
        Assert.Equal(0, gage.Persisted);
    }

    [Fact]
    public async Task CommandToAModuleThatDoesNotAnswerTimesOut()
    {
        // With the gateway stopped no reply comes back, so the SDO read must end in a timeout
        // whose message carries the wait time.
        await Gateway.SetRunState(RunState.Stopped);

        var ex = await Assert.ThrowsAsync<DeviceCommandTimedOutException>(() => _device.Commands.WeightSensor.ReadAsync(Sdo.WeightSensor.FullChamberWeight));
        Assert.Contains("timed out after 1100 ms", ex.Message);
    }

    [Fact]
    public async Task SdoAbortFromTheGatewayFailsTheCommandWithItsReason()
    {
        // The gateway maps nine actuator roles; a tenth sub-index does not exist.
        var ex = await Assert.ThrowsAsync<DeviceCommandException>(() => _device.Commands.ActuatorMapping.Read((Sdo.ActuatorMapping)9));

        Assert.Contains("Sub index does not exist", ex.Message);
        // The abort fails only that command; the device stays enabled.
        Assert.True(_device.IsEnabled);
    }

    private static void WriteFirmware(string path, FirmwareModuleTarget target, int buildType)
    {
        var tag = $":INFOTAG:Sun Mar 15 10:20:30 2020PROD:1SUBP:{(int)target}MAJV:7MINV:58PATCHV:0BDATE:Mar 15 2020BTIME:10:20:30BTYPE:{buildType}";
        // The tag is padded to 133 characters so the closing :INFOTAG: ends at 142, followed by
        // eight hex digits of data.
        File.WriteAllText(path, tag.PadRight(142 - 9) + ":INFOTAG:" + "00020102");
    }

    private sealed class PersistCountingGage(string configurationRoot, string deviceRoot, ILoggerFactory loggerFactory)
        : H2GrainGage(configurationRoot, deviceRoot, new SerialPortProvider(loggerFactory), new TimerProvider(loggerFactory),
            new PythonScriptingService().CreateScriptRunner(), loggerFactory)
    {
        public int Persisted { get; private set; }

        /// <summary>
        /// Exposes the protected OverrideSettings so the test can call it.
        /// </summary>
        public Task Override() => OverrideSettings();

        /// <summary>
        /// Counts calls instead of writing settings, so the test sees whether persistence was
        /// reached.
        /// </summary>
        protected override void PersistSettings(bool logChanges = false) => Persisted++;
    }

    private async Task<PlotValue> PollPlotValue(IDataSourceProperty dataSource)
    {
        // Up to 100 tries 100 ms apart, about ten seconds, before giving up with TimeoutException.
        for (var i = 0; i < 100; i++)
        {
            // The property pattern takes the first non-null value GetPlotValue gives for this
            // source.
            if (_device.GetPlotValue(dataSource, 1, 0, 0, 0) is { } value)
                return value;
            await Task.Delay(100);
        }

        throw new TimeoutException($"No plot value for {dataSource.Name}");
    }
}
