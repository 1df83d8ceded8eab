/*
 * Shows the devices that currently hold a license assignment and lets the user free one of them so
 * the license can be taken over here. On appearing, the screen fetches the devices for the
 * assignment's target product and lists them as DeviceInUseOption entries. Ticking an entry sets
 * SelectedDevice on the screen, which enables CompleteSelection. That command deactivates the
 * license on the chosen device, acquires and activates it again, and then hides the screen.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.WebApi.Shared.Models.Dtos;
using Microsoft.Extensions.Logging;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.ViewModels.Licensing;

[Injectable(InjectAs.Transient)]
public partial class SelectDeviceViewModel : ScreenViewModel<SelectDeviceMessage>
{
    private readonly IAccountManager _accountManager;
    private readonly IAsyncDispatcher _dispatcher;

    public SelectDeviceViewModel(IAccountManager accountManager, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _accountManager = accountManager.ThrowIfNull();
        _dispatcher = dispatcher.ThrowIfNull();
    }

    public ObservableCollection<DeviceInUseOption> Devices { get; } = [];

    [ObservableProperty]
    private bool _fetchFailed;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CompleteSelectionCommand))]
    private DeviceInUseOption? _selectedDevice;

    /// <summary>
    /// The base call is awaited before the fetch, and FetchDevices reads Message to choose the
    /// product's license manager.
    /// </summary>
    public override async Task OnAppeared(SelectDeviceMessage message)
    {
        await base.OnAppeared(message);
        await FetchDevices();
    }

    [RelayCommand]
    private async Task CancelSelection() => await Message.TryHide().ConfigureAwait(false);

    /// <summary>
    /// The command is enabled only while CanSelect is true; changes to SelectedDevice re-query it
    /// through NotifyCanExecuteChangedFor.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelect))]
    private async Task CompleteSelection()
    {
        await using var progress = await ProgressMessage.ShowAsync();

        try
        {
            // Deactivation on the chosen device's Id runs before AcquireAndActivateLicense, and
            // both go through the same manager, looked up by the assignment's TargetProduct.
            await _accountManager.LicenseAssignmentManagers[((LicenseAssignmentDto)Message.LicenseAssignment).TargetProduct].DeactivateLicenseAsync(Message.LicenseAssignment, SelectedDevice?.Device.Id);
            await _accountManager.LicenseAssignmentManagers[((LicenseAssignmentDto)Message.LicenseAssignment).TargetProduct].AcquireAndActivateLicense(Message.LicenseAssignment);
            // The screen is hidden only after both calls succeed; on any exception it stays open
            // and an error toast is shown.
            await Message.TryHide().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "License selection failed");
            await ToastNotification.ShowError(Resource.SelectDevice_ErrorRetrievingDevices);
        }
    }

    private bool CanSelect() => SelectedDevice is not null;

    [RelayCommand]
    private async Task FetchDevices()
    {
        await using var progress = await ProgressMessage.ShowAsync();

        try
        {
            // If the cast to LicenseAssignmentDto or the lookup by TargetProduct throws, the catch
            // below handles it like a failed fetch.
            var devices = await _accountManager.LicenseAssignmentManagers[((LicenseAssignmentDto)Message.LicenseAssignment).TargetProduct].FetchDevicesAsync(Message.LicenseAssignment);

            await _dispatcher.Invoke(() =>
            {
                Devices.Clear();
                // Any earlier options are cleared first, and the list is sorted ascending by
                // RefreshTokenLastUsed, so the device whose token was used longest ago comes
                // first.
                Devices.AddRange(devices.Select(x => new DeviceInUseOption(this, x)).ToList().OrderBy(d => d.Device.RefreshTokenLastUsed));

                FetchFailed = false;

                return Task.CompletedTask;
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "fetch devices failed");
            await ToastNotification.ShowError(Resource.SelectDevice_FetchDevicesFailed);
            // FetchFailed becomes true only here; the next successful fetch resets it to false.
            FetchFailed = true;
        }
    }
}

public partial class DeviceInUseOption(SelectDeviceViewModel viewModel, DeviceDetails deviceDetails) : ViewModelBase
{
    /// <summary>
    /// This back-reference lets OnIsSelectedChanged update the owning screen's selection.
    /// </summary>
    public SelectDeviceViewModel ViewModel { get; } = viewModel;
    public DeviceDetails Device { get; } = deviceDetails;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Fires for false as well as true; a tick makes this option the selection, and clearing the tick
    /// of the selected option clears the selection. Only a non-null selection enables CompleteSelection.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if (value)
        {
            ViewModel.SelectedDevice = this;
        }
        else if (ReferenceEquals(ViewModel.SelectedDevice, this))
        {
            ViewModel.SelectedDevice = null;
        }
    }
}
