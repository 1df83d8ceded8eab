/*
 * Keeps a live, address-keyed list of detected device modules for a screen, and runs detection,
 * firmware updates and a forced-bootloader broadcast from commands. Modules enter a DynamicData
 * SourceCache through the per-module detection callback and the merge after detection. The cache
 * pipeline hooks property-change handlers, hides address 0x10 unless developer mode is on, moves
 * to the UI dispatcher and binds a sorted read-only collection. Any module property change, or a
 * change of IsDetecting, re-evaluates the can-execute state of each of the five commands, so a
 * busy or updating module blocks the rest. A semaphore lets only one detection run at a time, and
 * while the screen is shown a pending shutdown is cancelled if any module is mid-update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using DynamicData;
using DynamicData.Binding;
using ELBELIA.Alta;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using DorneBex.Core;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
// ReSharper disable StructuredMessageTemplateProblem
// ReSharper disable TemplateIsNotCompileTimeConstantProblem

#nullable enable

namespace ELBELIA.ServiceApp.ViewModel;

using static VCGFirmware;

[Injectable(InjectAs.Transient)]
public partial class DevicesViewModel : ScreenViewModel<DevicesMessage>
{
    /// <summary>
    /// Backing field for FirmwareDialog; the update commands read its FileName right after showing
    /// the dialog through that property, which is what creates it.
    /// </summary>
    private Microsoft.Win32.OpenFileDialog? _firmwareDialog;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Filtered, address-sorted view filled on the UI dispatcher; Modules, CanOpenModule and
    /// CanExecuteUpdateFirmware read this rather than the raw cache, so a hidden 0x10 module is not
    /// counted there.
    /// </summary>
    private readonly ReadOnlyObservableCollection<ModuleViewModel> _modules;
    /// <summary>
    /// Keyed by Address, so adding a module whose address is already present replaces the earlier
    /// instance instead of adding a second entry.
    /// </summary>
    private readonly SourceCache<ModuleViewModel, int> _modulesSource;
    private readonly ICanPortManager _portManager;
    private readonly INamedSerialPortProvider _serialPortProvider;
    private readonly ITimerProvider _timeProvider;
    /// <summary>
    /// One slot: DetectAsync takes it with a zero timeout, so an overlapping call returns at once
    /// instead of queueing behind the running detection.
    /// </summary>
    private readonly SemaphoreSlim _detectLock = new(1, 1);
    /// <summary>
    /// Read only by the cache filter; a change takes effect when ToggleDeveloperMode refreshes the
    /// cache.
    /// </summary>
    private bool _developerModeEnabled;

    [ObservableProperty]
    private bool _isDetecting;

    public DevicesViewModel(
        ICanPortManager portManager,
        INamedSerialPortProvider serialPortProvider,
        ITimerProvider timeProvider,
        IAsyncDispatcher dispatcher,
        ILoggerFactory loggerFactory)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _portManager = portManager ?? throw new ArgumentNullException(nameof(portManager));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _serialPortProvider = serialPortProvider ?? throw new ArgumentNullException(nameof(serialPortProvider));

        // The key selector makes Address the module identity for AddOrUpdate, EditDiff and the
        // filter; the cache is disposed with this view model.
        _modulesSource = new SourceCache<ModuleViewModel, int>(vm => vm.Address).DisposeWith(this);

        // AutoRefresh on Address re-runs the filter and sort when a module's address changes, so a
        // module moved to or from 0x10 is shown or hidden and re-sorted.
        _modulesSource.Connect()
            .OnItemAdded(m => m.PropertyChanged += WhenModulePropertyChanged)
            .OnItemRemoved(m => m.PropertyChanged -= WhenModulePropertyChanged)
            .OnItemUpdated((current, previous) =>
            {
                // When an update passes the same instance as both current and previous, removing
                // before adding leaves exactly one handler instead of two.
                previous.PropertyChanged -= WhenModulePropertyChanged;
                current.PropertyChanged -= WhenModulePropertyChanged;
                current.PropertyChanged += WhenModulePropertyChanged;
            })
            .AutoRefresh(vm => vm.Address)
            .Filter(vm => _developerModeEnabled || vm.Address != 0x10)
            .ObserveOnUI(dispatcher)
            .SortAndBind(out _modules, SortExpressionComparer<ModuleViewModel>.Ascending(vm => vm.Address))
            .Subscribe()
            .DisposeWith(this);
    }

    /// <summary>
    /// The WPF dialog is made on first use, not in the constructor, so the view model can be built
    /// where no dialog can be shown.
    /// </summary>
    private Microsoft.Win32.OpenFileDialog FirmwareDialog =>
        _firmwareDialog ??= new Microsoft.Win32.OpenFileDialog { Filter = "Firmware Files|*.enc" };

    public IReadOnlyList<ModuleViewModel> Modules => _modules;

    /// <summary>
    /// Detection state gates the refresh, update-all and force-bootloader commands, so they must be
    /// re-queried when it flips.
    /// </summary>
    partial void OnIsDetectingChanged(bool value)
    {
        InvalidateCommands();
    }

    private void WhenModulePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        InvalidateCommands();
    }

    private void InvalidateCommands()
    {
        PromptForceBootLoaderCommand.InvalidateCanExecute();
        RefreshModulesCommand.InvalidateCanExecute();
        UpdateAllCommand.InvalidateCanExecute();
        OpenModuleCommand.InvalidateCanExecute();
        UpdateFirmwareCommand.InvalidateCanExecute();
    }

    public async Task DetectAsync()
    {
        // WaitAsync(0) returns false when another detection holds the lock; this early return
        // skips the finally, so the other run's lock and IsDetecting are left alone.
        if (!await _detectLock.WaitAsync(0).ConfigureAwait(false)) return;

        try
        {
            IsDetecting = true;

            foreach (var module in Modules)
            {
                // One busy module cancels the whole detection before anything is sent; the return
                // still passes through finally, which clears IsDetecting and releases the lock.
                if (!module.IsBusy) continue;

                await UserNotification
                    .ShowWarning(
                        $"Cannot refresh module list while module is busy.", 
                        $"{module.DisplayName} is Busy")
                    .ConfigureAwait(false);

                return;
            }

            // don't flush existing list -- detect the devices and merge the results
            var modules = await ModuleDetection
                .DetectModulesAsync(
                    _portManager, 
                    _serialPortProvider, 
                    HandleModuleDetected, 
                    _timeProvider, 
                    _loggerFactory)
                .ConfigureAwait(false);

            // remove any modules that are no longer present
            _modulesSource.EditDiff(modules, (a, b) => a.Address == b.Address);

            // Conflicting addresses are shown as two-digit hex, e.g. address 49 becomes "31".
            var conflicts = Modules
                .Where(m => m.AddressConflict)
#pragma warning disable IDE0305
                .Select(m => $"{m.Address:X2}")
#pragma warning restore IDE0305
                .ToList();

            if (conflicts.Any())
            {
                await UserNotification.ShowWarning(
                        $"Multiple modules were detected at the following address(es): {string.Join(", ", conflicts)}. Please correct this by unplugging one of the conflicting modules and updating the Node ID of the remaining module. Failing to do this may cause unexpected behavior.",
                        "Node ID Conflict")
                    .ConfigureAwait(false);
            }
        }
        catch (TimeoutException e)
        {
            // Both failure paths empty the list, so no module from an earlier detection stays
            // shown after a failed one.
            _modulesSource.Clear();
            Logger.LogWarning(e, "Module detection timed out");
            await ToastNotification.ShowWarning("No modules were detected").ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _modulesSource.Clear();
            Logger.LogWarning(e, "Module detection failed");
            await ToastNotification.ShowError(
                    e.Message, 
                    "Module Detection Failed")
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, warning return and failure alike, so the lock is always freed and
            // the commands re-enabled.
            IsDetecting = false;
            _detectLock.Release();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Messenger registrations are only undone on managed disposal, matching OnDisappeared.
        if (disposing) WeakReferenceMessenger.Default.UnregisterAll(this);

        base.Dispose(disposing);
    }

    public override async Task OnAppeared(DevicesMessage message)
    {
        await base.OnAppeared(message);

        // Only the first showing starts detection; Task.Run lets OnAppeared finish without waiting
        // for the bus scan.
        if (!message.IsReshow)
        {
            // detect existing modules on the first showing, but don't wait
            Task.Run(DetectAsync).SafeFireAndForget();
        }

        // Registered on each appearance and removed in OnDisappeared, so shutdown is only guarded
        // while this screen is shown.
        WeakReferenceMessenger.Default.RegisterSafe<ShutdownPendingMessage>(
            this, 
            WhenShutdownMessageReceived);
    }

    public override Task OnDisappeared(DevicesMessage message)
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        return base.OnDisappeared(message);
    }

    private void WhenShutdownMessageReceived(
        object recipient, ShutdownPendingMessage? message)
    {
        if (message is null) return;

        // Checks the whole cache, including a hidden 0x10 module, not just the visible list.
        var isFirmwareUpdateInProgress = _modulesSource
            .Items
            .Any(m => m.FirmwareUpdateInProgress);

        if (!isFirmwareUpdateInProgress) return;

        // Marks the pending shutdown as cancelled and tells the user why.
        message.Cancel = true;
        ToastNotificationPost.SendWarning("Firmware update in progress");
    }

    // ReSharper disable once UnusedMember.Local
    private async Task ForceBootLoader()
    {
        // The handle is disposed when the method returns, after the frame is written and detection
        // has run.
        var portHandle = await _portManager.GetPort();
        using var _ = portHandle;

        // This is a single broadcast frame (command 3, data 1, receiver 0xFF), sent to every
        // module at once. The port handle is disposed when the method returns.
        var data = new CanData(3, 0xFF, 0x00, 0xFF, [1]);
        await portHandle.Port.Write(data);

        // One-second pause between the broadcast and the re-detection that follows.
        await Task.Delay(TimeSpan.FromSeconds(1));
        await DetectAsync();
    }

    private async Task HandleModuleDetected(ModuleViewModel viewModel)
    {
        // Adding before the refresh makes the module appear in the list while its details are
        // still being read.
        _modulesSource.AddOrUpdate(viewModel);
        await viewModel.ExecuteRefresh(false).ConfigureAwait(false);
    }

    // ReSharper disable once UnusedMember.Global
    private bool CanOpenModule(ModuleViewModel? module)
    {
        if (module is null) return false;
        // Unlike the firmware check, a module in the bootloader cannot be opened.
        if (module.InBootLoader || module.FirmwareUpdateInProgress) return false;
        if (module.IsBusy) return false;
        if (_modules.Any(m => m.FirmwareUpdateInProgress)) return false;
        return true;
    }

    // ReSharper disable once UnusedMember.Global
    private bool CanExecuteUpdateFirmware(ModuleViewModel? module)
    {
        if (module is null) return false;
        // A module in the bootloader may still be updated, so firmware can be loaded onto it.
        if (module.FirmwareUpdateInProgress) return false;
        if (module.IsBusy) return false;
        if (_modules.Any(m => m.FirmwareUpdateInProgress)) return false;
        return true;
    }

    // ReSharper disable once UnusedMember.Global
    [RelayCommand(CanExecute = nameof(CanExecuteUpdateFirmware))]
    private async Task UpdateFirmware(ModuleViewModel? module)
    {
        if (module is null) return;
        
        // ShowDialog returns a nullable bool; a cancelled or closed dialog gives false or null and
        // stops here.
        var result = FirmwareDialog.ShowDialog();
        if (result != true) return;

        var firmwarePath = _firmwareDialog.FileName;
        if (string.IsNullOrEmpty(firmwarePath)) return;

        await module.UpdateFirmware(firmwarePath).ConfigureAwait(false);

        // After updating the module at address 16 the port is closed and the whole list is
        // re-detected; other modules only re-query the commands.
        if (module.Address == 16)
        {
            await _portManager.ClosePort().ConfigureAwait(false);
            await RefreshModules().ConfigureAwait(false);
            return;
        }

        InvalidateCommands();
    }

    [RelayCommand(CanExecute = nameof(CanOpenModule))]
    private Task OpenModule(ModuleViewModel? module)
    {
        // Repeats the per-module checks of CanOpenModule, so a module that turned busy or entered
        // the bootloader since the last query is not opened.
        if (!module!.FirmwareUpdateInProgress && !module.InBootLoader && !module.IsBusy)
        {
            return new ModuleMessage(module).Show();
        }

        return Task.CompletedTask;
    }

    // ReSharper disable once UnusedMember.Local
    private bool CanPromptForceBootLoader()
    {
        if (IsDetecting) return false;
        // With no detected modules there is nothing to force into the bootloader.
        if (_modulesSource.Count <= 0) return false;

        return !_modulesSource
            .Items
            .Any(m => m.IsBusy || m.FirmwareUpdateInProgress);
    }

    // ReSharper disable once UnusedMember.Global
    [RelayCommand(CanExecute = nameof(CanPromptForceBootLoader))]
    private void PromptForceBootLoader()
    {
        // Nothing is sent unless the user picks the confirm action, which runs ForceBootLoader.
        UserNotification
            .ShowWarning(
                "Do you want to force all connected modules into bootloader mode?",
                "Force Bootloader",
                NotificationAction.ForAction(ForceBootLoader, "Force Bootloader", true),
                NotificationAction.NoOp("Cancel"))
            .SafeFireAndForget();
    }

    // ReSharper disable once UnusedMember.Local
    private bool CanRefreshModules()
    {
        if (IsDetecting) return false;

        return !_modulesSource
            .Items
            .Any(m => m.IsBusy || m.FirmwareUpdateInProgress);
    }

    // ReSharper disable once UnusedMember.Global
    [RelayCommand(CanExecute = nameof(CanRefreshModules))]
    private Task RefreshModules()
    {
        return DetectAsync();
    }

    // ReSharper disable once UnusedMember.Local
    private bool CanUpdateAll()
    {
        if (IsDetecting) return false;
        if (_modulesSource.Count <= 0) return false;

        return !_modulesSource
            .Items
            .Any(m => m.IsBusy || m.FirmwareUpdateInProgress);
    }

    // ReSharper disable once UnusedMember.Local
    [RelayCommand(CanExecute = nameof(CanUpdateAll))]
    private async Task UpdateAll()
    {
        const string missingMessage =
            "Failed to find firmware for one or more modules ({0}). " +
            "Ensure firmware for all modules is in the same directory " +
            "as the selected file, or update each module individually";

        // One chosen file decides the firmware for every updatable module; its tag picks between
        // the two lookup schemes below.
        var result = FirmwareDialog.ShowDialog();
        if (result != true) return;

        var filePath = _firmwareDialog.FileName;
        var tag = ExtractInfo(filePath);

        string? dspFirmwarePath, actuatorFirmwarePath;
        // For major version 7 and above the file must carry product number 1; sibling files are
        // then matched by sub-product, 1 for DSP and 2 for actuator.
        if (tag.Version.Major > 6)
        {
            if (tag.ProductNumber != 1)
            {
                UserNotification.ShowWarning(
                        "Unknown firmware file product code. If you are sure this is the correct firmware file, select the individual module to update.",
                        "Unknown Firmware")
                    .SafeFireAndForget();

                return;
            }

            var directory = Path.GetDirectoryName(filePath)!;
            
            // Reads the tag of every .enc file in the chosen file's folder and keeps those whose
            // version equals the chosen one, the chosen file included.
            var queryResults = from f in Directory.GetFiles(directory, "*.enc")
                               let p = (f, ExtractInfo(f))
                               where p.Item2.Version == tag.Version
                               select p;

            var fileMap = queryResults.ToDictionary(p => p.Item1, p => p.Item2);

            // FirstOrDefault on a dictionary yields a default pair when nothing matches, so the
            // path is null and that module group is reported as missing.
            dspFirmwarePath = fileMap
                .FirstOrDefault(p => p.Value.SubProductNumber is 1)
                .Key;

            actuatorFirmwarePath = fileMap
                .FirstOrDefault(p => p.Value.SubProductNumber is 2)
                .Key;
        }
        else
        {
            // For major versions 6 and below one file serves both DSP and actuator modules.
            dspFirmwarePath = filePath;
            actuatorFirmwarePath = filePath;
        }
        
        var missing = new List<ModuleViewModel>();

        await Modules
            .Where(m => m.CanUpdateFirmware)
            .ForEachAsync(async module =>
            {
                // The high nibble of the address picks the file, e.g. 0x32 & 0xF0 = 0x30 takes the
                // DSP path and 0x45 takes the actuator path; any other group gets null.
                var path = (module.Address & 0xF0) switch
                {
                    0x30 => dspFirmwarePath,
                    0x40 => actuatorFirmwarePath,
                    _ => null
                };

                if (path is not null)
                {
                    await module.UpdateFirmware(path);
                    return;
                }

                // A module at 0x10 without a path is skipped silently; every other one is listed
                // as missing.
                if (module.Address != 0x10) missing.Add(module);
            });

        if (missing.Count <= 0) return;

        // Missing addresses are hex without padding, e.g. 33 becomes "21" and 5 becomes "5".
        var addresses = string.Join(", ", missing.Select(m => $"{m.Address:X}"));
        UserNotification
            .ShowWarning(string.Format(missingMessage, addresses), "Missing Firmware")
            .SafeFireAndForget();
    }

    // ReSharper disable once UnusedMember.Global
    public void ToggleDeveloperMode()
    {
        _developerModeEnabled = !_developerModeEnabled;
        // Refresh re-runs the filter on every item, so the 0x10 module appears or disappears at
        // once.
        _modulesSource.Refresh();
    }
}
