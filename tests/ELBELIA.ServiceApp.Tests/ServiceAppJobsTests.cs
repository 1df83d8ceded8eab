/*
 * Drives the service app's screens and modules against the in-process gauge emulator. Most tests
 * build their own ServiceAppHost, refresh the devices screen to get the DSP module at 0x30, and
 * then act on its view model or module while checking the emulator's gateway state. The backup and
 * firmware tests work inside InstalledGaugeFolders, which changes the process-wide current
 * directory, so they depend on the assembly's disabled test parallelization. The address tests use
 * StalledModule, whose node id write waits until the test completes or fails it, to hold a save in
 * flight.
 */
using DorneBex.Mvvm.Notification;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.ServiceApp.ViewModel;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.ServiceApp.Tests;

public sealed class ServiceAppJobsTests
{
    [Fact]
    public async Task RefreshListsTheEmulatedGaugesModules()
    {
        // await using disposes the emulator and then the host when the test ends.
        await using var app = ServiceAppHost.Build();

        var devices = await app.RefreshedDevicesAsync();

        // The gateway (0x32) and CCI (0x33) answer too, but detection leaves those nodes out.
        var dsp = Assert.IsType<DspModuleViewModel>(Assert.Single(devices.Modules));
        // 0x30 is 48 in decimal, the NodeId the backup test expects in the file.
        Assert.Equal(0x30, dsp.Address);
        Assert.Equal("Analog/DSP", dsp.DisplayName);
        Assert.Equal(new Version(7, 58, 255), dsp.FirmwareVersion);
    }

    [Fact]
    public async Task OpenedModuleSavesAnEditToTheEmulatorAndRefreshReadsItBack()
    {
        await using var app = ServiceAppHost.Build();
        // The presenter must be attached before opening a module, or there is nothing to record
        // the shown view.
        app.AttachMainWindow();
        var devices = await app.RefreshedDevicesAsync();
        var dsp = (DspModuleViewModel)devices.Modules[0];

        await devices.OpenModuleCommand.ExecuteAsync(dsp);
        // Opening a module puts a TestView in the presenter whose bound view model is the same
        // module instance.
        Assert.Same(dsp, Assert.IsType<TestView>(app.Presenter.Content).ViewModel);

        // The type is written first and restarts the module; the coefficient follows the restart.
        dsp.GrainGageTypeViewModel.Value = GrainGageType.Twin;
        dsp.ChassisCoefficientsViewModel.Ap = 2.5;
        Assert.True(dsp.SaveCommand.CanExecute(null));
        await dsp.SaveCommand.ExecuteAsync(null);
        Assert.Equal(GrainGageType.Twin, app.Emulator.Gateway.GrainGageType);
        // 2.5 is exact in a float, so the stored coefficient compares equal without a tolerance.
        Assert.Equal(2.5f, app.Emulator.Gateway.ChassisCoefficients[0]);

        // The emulator answers no serial request, so the serial detection would give is set here;
        // a refresh then reads only the settings.
        dsp.Serial = "EMU00001";
        app.Emulator.Gateway.GrainGageType = GrainGageType.Triple;
        app.Emulator.Gateway.ChassisCoefficients[0] = 1.25f;
        await dsp.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(GrainGageType.Triple, dsp.GrainGageType);
        // 1.25 is exact in binary, so the float read back converts to exactly 1.25 as a double.
        Assert.Equal(1.25, dsp.ChassisCoefficients.Ap);
        // The refresh replaced the edited values with the module's, so nothing is left unsaved.
        Assert.False(dsp.HasChanges);
    }

    [Fact]
    public async Task SettingsBackUpToAFileAndRestoreFromIt()
    {
        await using var app = ServiceAppHost.Build();
        var dsp = (DspModuleViewModel)(await app.RefreshedDevicesAsync()).Modules[0];
        // Disposing restores the previous current directory and deletes the folder, even when an
        // assertion fails.
        using var install = new InstalledGaugeFolders();
        var file = Path.Combine(install.Root, "backup.xml");

        await using (var stream = File.Open(file, FileMode.Create))
            await dsp.Module.BackupSettings(stream);
        var backup = await File.ReadAllTextAsync(file);
        // 3000 is the emulator's evacuation delay at backup time; the restore must bring it back
        // from 7777.
        Assert.Contains("<EvacuationDelay>3000</EvacuationDelay>", backup);
        Assert.Contains("<NodeId>48</NodeId>", backup);

        // Gauge-level and actuator settings changed after the backup are written back by the restore.
        var gateway = app.Emulator.Gateway;
        // The original time is kept so the check after the restore compares against it; adding 111
        // just makes it differ.
        var openStateTime = gateway.ActuatorConfiguration[0].OpenStateTime;
        gateway.EvacuationDelay = 7777;
        gateway.ActuatorConfiguration[0].OpenStateTime = openStateTime + 111;
        await using (var stream = File.Open(file, FileMode.Open))
            await dsp.Module.RestoreSettings(stream);
        Assert.Equal(3000, gateway.EvacuationDelay);
        Assert.Equal(openStateTime, gateway.ActuatorConfiguration[0].OpenStateTime);
        // After the restore the module still answers a firmware query with the version it had
        // before.
        Assert.Equal(new Version(7, 58, 255), await dsp.Module.RefreshFirmwareVersion());
    }

    [Fact]
    public async Task FirmwareUpdateRefusesABadImage()
    {
        await using var app = ServiceAppHost.Build();
        var dsp = (await app.RefreshedDevicesAsync()).Modules[0];
        using var folder = new InstalledGaugeFolders();
        var image = Path.Combine(folder.Root, "broken.enc");
        await File.WriteAllTextAsync(image, new string('F', 400));
        var errors = new List<UserNotification>();
        // The handler is kept in a variable so the same delegate can be removed; the hub's event
        // is static, so removing it in finally keeps it from seeing later tests' notifications.
        EventHandler<NotificationEventArgs<UserNotification>> record = (_, e) => errors.Add(e.Notification);
        NotificationHub.UserNotificationRequest += record;
        try
        {
            await dsp.UpdateFirmware(image);
            // The error notification may arrive after UpdateFirmware returns, so the test polls
            // for it.
            await ServiceAppHost.Until(() => errors.Count > 0);
        }
        finally
        {
            NotificationHub.UserNotificationRequest -= record;
        }

        // Single also checks that the failure raised exactly one notification.
        Assert.StartsWith("Failed to update firmware.", Assert.Single(errors).Message);
        Assert.False(dsp.FirmwareUpdateInProgress);
        Assert.Equal(new Version(7, 58, 255), dsp.FirmwareVersion);
    }

    [Fact]
    public void NodeIdEditorRefusesAnAddressOutsideTheModulesRange()
    {
        // A DSP board may sit at 0x30 or 0x38 only.
        var dsp = new DspModuleViewModel(new EmulatedDspInterface(0x30, "SN000001", new Version(7, 58), GrainGageType.Classic),
            NullLoggerFactory.Instance);
        var nodeId = dsp.AddressInputViewModel;

        // 0x40 is outside the range, and 0x34 lies between the two allowed addresses but is
        // neither, so both are marked invalid.
        nodeId.Value = 0x40;
        Assert.True(nodeId.IsInvalid);
        // An invalid address turns the save off; a valid one at 0x38 turns it back on.
        Assert.False(dsp.SaveCommand.CanExecute(null));

        nodeId.Value = 0x34;
        Assert.True(nodeId.IsInvalid);

        nodeId.Value = 0x38;
        Assert.False(nodeId.IsInvalid);
        Assert.True(dsp.SaveCommand.CanExecute(null));
    }

    [Fact]
    public void IncrementStopsOnTheLastValueOfTheStepGrid()
    {
        // Starting at 9 with step 3 and maximum 10, one step would give 12; the value stays at 9,
        // the last value of the grid 0, 3, 6, 9 that fits, instead of clamping to 10.
        var input = new NumericInputViewModel("Address", 9) { MinValue = 0, MaxValue = 10, Step = 3 };

        input.Increment();

        Assert.Equal(9, input.Value);
        Assert.False(input.IsInvalid);
    }

    [Fact]
    public async Task AFailedAddressSaveStaysUnsavedAndARefreshMeanwhileLeavesItBusy()
    {
        var module = new StalledModule(0x30);
        var vm = new ModuleViewModel(module, NullLoggerFactory.Instance);
        vm.AddressInputViewModel.Value = 0x38;

        // Not awaited, so the save stays in flight on the stalled node id write.
        var save = vm.ExecuteSave();
        // The save is still writing the address, so the refresh is turned away.
        await vm.ExecuteRefresh(false);
        Assert.True(vm.IsBusy);

        // Failing the write ends the save; awaiting it afterwards does not throw, the busy flag
        // clears, and the address edit is still marked as changed.
        module.NodeIdWrite.SetException(new TimeoutException("No reply from the module."));
        await save;
        Assert.False(vm.IsBusy);
        Assert.True(vm.AddressInputViewModel.HasChanges);
    }
}

/// <summary>A module whose node id write waits until the test completes or fails it.</summary>
internal sealed class StalledModule(byte address) : IModuleInterface
{
    public TaskCompletionSource NodeIdWrite { get; } = new();
    public byte Address { get; set; } = address;
    public Version FirmwareVersion { get; set; } = new(7, 58);
    public bool InBootLoader { get; set; }
    public string Serial => "SN000001";
    /// <summary>
    /// The accessors are empty, so any subscription is dropped.
    /// </summary>
    public event EventHandler<VcgFirmwareUpdateProgressEventArgs>? FirmwareUpdateProgressChanged { add { } remove { } }
    public Task<Version> RefreshFirmwareVersion() => Task.FromResult(FirmwareVersion);
    public Task<string> RefreshSerial() => Task.FromResult(Serial);
    public Task SetNodeId(byte id) => NodeIdWrite.Task;
    public Task SetSerial(string serial) => Task.CompletedTask;
    public Task UpdateFirmwareVersion(string firmwarePath) => Task.CompletedTask;
}

/// <summary>
/// The settings backup builds the grain gauge on fixed Windows folders (C:\AllaLix\Mirus\...); on
/// Linux those names are relative, so the test works in a temporary folder holding what an
/// installation puts there: default scripts that pass the gauge's script checks (else each start
/// archives them) and a default settings file naming the gauge type.
/// </summary>
internal sealed class InstalledGaugeFolders : IDisposable
{
    private static readonly string[] ScriptNames =
    [
        "Plot.py", "Strip.py", "Flush.py", "LeftPlot.py", "LeftStrip.py", "LeftFlush.py", "RightPlot.py", "RightStrip.py",
        "RightFlush.py", "CollectionSetup.py", "Calibration.py", "Tare.py", "GleanStart.py", "GleanStop.py", "Initialization.py"
    ];

    /// <summary>
    /// Captured when the object is created, before the constructor changes the current directory.
    /// </summary>
    private readonly string _previous = Directory.GetCurrentDirectory();

    public InstalledGaugeFolders()
    {
        Root = Directory.CreateTempSubdirectory("serviceapp-install").FullName;
        Directory.SetCurrentDirectory(Root);
        // On Linux the drive-letter path with backslashes is not rooted, so Combine appends it as
        // one folder name under Root; on Windows Combine would return that path unchanged.
        var device = Path.Combine(Root, @"C:\AllaLix\Mirus\Devices\H2\H2GrainGage");
        var scripts = Directory.CreateDirectory(Path.Combine(device, "Scripts")).FullName;
        foreach (var name in ScriptNames)
            File.WriteAllText(Path.Combine(scripts, name), name == "RightFlush.py" ? "# RightFlush.py\nh2.wait_plot_complete(True)\n" : $"# {name}\n");
        var settings = Directory.CreateDirectory(Path.Combine(device, "Settings")).FullName;
        File.WriteAllText(Path.Combine(settings, "H2Settings.xml"),
            "<H2Settings><group name=\"H2GrainGage\"><GrainGageType>Classic</GrainGageType></group></H2Settings>");
    }

    public string Root { get; }

    public void Dispose()
    {
        // The previous directory is restored first so the process no longer sits inside the folder
        // being deleted.
        Directory.SetCurrentDirectory(_previous);
        Directory.Delete(Root, true);
    }
}
