/*
 * Backs a screen that lists the active account's license assignments, lets the user activate a
 * different one and lets them deactivate the active one. On appearing, it first shows the
 * account's cached assignments. It then fetches and merges fresh ones through the account manager
 * and swaps them in when any arrive. SetLicenseAssignments derives ActiveLicense, SelectedLicense
 * and the ordered option list together on the dispatcher. Confirm is enabled only while the
 * selection differs from the active license, and a successful activation hides the screen's
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Properties;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.WebApi.Shared.Models.Token;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Licensing;

[Injectable(InjectAs.Transient)]
public partial class SelectLicenseViewModel : ScreenViewModel<SelectLicenseMessage>
{
    private readonly IAccountManager _accountManager;
    private readonly IApplication _application;
    private readonly IAsyncDispatcher _asyncDispatcher;
    private readonly ILicensingSettings _licensingSettings;
    private readonly IAccountRepository _accountRepository;

    public SelectLicenseViewModel(
        IAccountManager accountManager,
        IAccountRepository accountRepository,
        ILicensingSettings licensingSettings,
        IApplication application,
        IAsyncDispatcher asyncDispatcher,
        ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _accountManager = accountManager.ThrowIfNull(nameof(accountManager));
        _application = application.ThrowIfNull(nameof(application));
        _asyncDispatcher = asyncDispatcher.ThrowIfNull(nameof(asyncDispatcher));
        _licensingSettings = licensingSettings.ThrowIfNull(nameof(licensingSettings));
        _accountRepository = accountRepository;
    }

    [ObservableProperty]
    private LicenseAssignment? _activeLicense;

    /// <summary>
    /// Each change re-evaluates whether the confirm command can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExecuteConfirmCommand))]
    private LicenseAssignment? _selectedLicense;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAvailableLicenseAssignments))]
    private List<LicenseAssignmentOption>? _availableLicenseAssignments;

    /// <summary>
    /// False both when the list is null and when it is empty.
    /// </summary>
    public bool HasAvailableLicenseAssignments => AvailableLicenseAssignments?.Any() ?? false;

    /// <summary>
    /// With active id 5, selecting id 5 gives false and selecting id 7 gives true; with no active
    /// license, any selection gives true.
    /// </summary>
    private bool CanExecuteConfirm()
    {
        return SelectedLicense is not null
            && SelectedLicense.LicenseAssignmentId != ActiveLicense?.LicenseAssignmentId;
    }

    [RelayCommand(CanExecute = nameof(CanExecuteConfirm))]
    private async Task ExecuteConfirm()
    {
        // The await using disposes the progress message on every exit, including the early return
        // in the catch block.
        await using var progressMessage = await ProgressMessage.ShowAsync(Resource.SelectLicenseViewModel_ConfirmActivateLicense_ProgressMessageText);

        // Captured before any await, so a later reassignment of SelectedLicense cannot change
        // which license gets activated; the null-forgiving operator relies on CanExecuteConfirm.
        var selectedLicense = SelectedLicense!;

        try
        {
            await progressMessage.Show();

            // The version check runs only when a license is already selected in the primary
            // license manager, and it only posts an error toast; execution continues to activation
            // either way.
            if (_accountManager.PrimaryLicenseManager?.SelectedLicense is not null)
            {
                if (!LicenseValidator.LicenseSupportsVersion(_application.Info.VersionMajorMinor, _accountManager.PrimaryLicenseManager.SelectedLicense))
                {
                    ToastNotificationPost.SendError(
                    string.Format(Resource.MirusLicenseManager_ApplicationVersionNotSupportedErrorMessageText,
                                _application.Info.VersionMajorMinor,
                                _accountManager.PrimaryLicenseManager?.SelectedLicense?.LicenseToken?.GetApplicationSpecificData<MirusSpecificData>()?.ApplicationMaxVersion));
                }
            }

            // Any exception from here on, including a missing license manager, is reported as a
            // failed save.
            await _accountManager.PrimaryLicenseManager!.AcquireAndActivateLicense(selectedLicense);

            // The expiry warning appears only after activation succeeded.
            if (selectedLicense.SubscriptionIsExpiring)
            {
                await ToastNotification.ShowWarning(string.Format(Resource.SelectLicenseViewModel_ConfirmActivateLicense_SubscriptionExpiringMessageText, 
                    selectedLicense.ExpirationDate.ToShortDateString()));
            }

            // The screen is hidden only on success, so after a failure the user stays on it and
            // can try again.
            await Message.TryHide();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "failed saving selected license");

            await ToastNotification.ShowError(Resource.SelectLicenseViewModel_FailedSavingSelectedLicenseMessage);
            return;
        }
    }

    [RelayCommand]
    private async Task DeactivateLicense(string licenseId)
    {
        await using var progressMessage = await ProgressMessage.ShowAsync(Resource.SelectLicenseViewModel_DeactivatLicense_Progressmessage);

        try
        {
            // After deactivation, the list is rebuilt from the active account, keeping only
            // assignments whose target product is the configured primary product.
            await _accountManager.PrimaryLicenseManager!.DeactivateLicenseAsync(ActiveLicense!);

            SetLicenseAssignments(
                _accountManager.ActiveAccount
                    .LicenseAssignments
                    .Where(x => x.TargetProduct == _licensingSettings.PrimaryProduct)
                    .ToList());

            await ToastNotification.ShowSuccess(Resource.SelectLicenseViewModel_DeactivateLicense_SuccessMessage);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Deactivate license failed");

            await ToastNotification.ShowError(Resource.SelectDevice_ErrorRetrievingDevices);
            return;
        }
    }

    [RelayCommand]
    private Task Cancel()
    {
        return Message.TryHide();
    }

    public override async Task OnAppearing(SelectLicenseMessage message)
    {
        // Assignments are loaded before the base class's appearing logic runs.
        await RefreshLicenseAssignments(message);

        await base.OnAppearing(message);
    }

    [RelayCommand]
    public async Task RefreshLicenseAssignments(SelectLicenseMessage message)
    {
        // A null message makes the refresh a no-op.
        if (message is not null)
        {
            ProgressMessage? progressMessage = null;
            // The account is captured before fetching, so it can be compared with whichever
            // account is active once the fetch completes.
            var account = _accountManager.ActiveAccount;

            try
            {
                progressMessage = await ProgressMessage.ShowAsync(Resource.SelectLicenseViewModel_RefreshLicense_ProgressMessageText);

                if (account is not null)
                {
                    // Cached assignments are shown immediately so the list isn't empty while the
                    // fetch runs.
                    SetLicenseAssignments(account.LicenseAssignments);
                }

                var licenseAssignments = await _accountManager.FetchAndMergeAllLicenseAssignmentsAsync(account, _licensingSettings.PrimaryProduct);

                if (_accountManager.ActiveAccount.UserAccountId != account.UserAccountId)
                {
                    await ToastNotification.ShowSuccess(Resource.SelectLicenseViewModel_RefreshLicense_AlternateSignIn);
                }

                // A null or empty fetch result leaves the cached list in place rather than
                // clearing it.
                if (licenseAssignments?.Count() > 0)
                {
                    SetLicenseAssignments(licenseAssignments);
                }
            }
            catch (Exception ex)
            {
                await ToastNotification.ShowError(Resource.SelectLicenseViewModel_RefreshLicense_EnsureConnected, Resource.SelectLicenseViewModel_RefreshsLicense_FailedToRefresh);
                Logger.LogError(ex, "Failed to refresh license assignments");
            }
            finally
            {
                // The progress message stays null if ShowAsync itself threw, so there may be
                // nothing to hide.
                if (progressMessage is not null)
                {
                    await progressMessage.TryHide();
                }
            }
        }
    }

    private void SetLicenseAssignments(IReadOnlyList<LicenseAssignment> licenseAssignments)
    {
        // All three properties are set inside one dispatcher call, so bound views see a consistent
        // set.
        _asyncDispatcher.Invoke(() =>
        {
            // Active requires a license token, but the selection doesn't. An assignment that is
            // selected but has no token becomes SelectedLicense while ActiveLicense stays null, so
            // confirm is enabled for it.
            ActiveLicense = licenseAssignments.FirstOrDefault(la => la.IsSelected && la.LicenseToken is not null);
            SelectedLicense = licenseAssignments.FirstOrDefault(la => la.IsSelected);
            // The selected assignment comes first and the rest follow by latest expiration. For
            // example, with B selected and A expiring after C, the order is B, A, C.
            AvailableLicenseAssignments = licenseAssignments
                .OrderByDescending(x => x.LicenseAssignmentId == SelectedLicense?.LicenseAssignmentId)
                .ThenByDescending(x => x.ExpirationDate)
                .Select(x => new LicenseAssignmentOption(this, x) { IsSelected = x.IsSelected })
                .ToList();

        });
    }
}
