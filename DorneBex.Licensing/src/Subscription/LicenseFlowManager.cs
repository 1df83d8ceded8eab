/*
 * Turns license events and start-up checks into user prompts such as toasts, warning alerts,
 * progress indicators, the user account menu and the device list. The constructor subscribes to
 * events from the account manager, its license assignment managers and the trial manager, and
 * Dispose detaches them again. RunStartupFlowAsync and CheckLicenseValidationAndNotify follow the
 * same sequence: find the selected locally valid license, deactivate it if it has expired or fails
 * local token validation, try an automatic replacement, and otherwise show a menu or alert.
 * TryAutoSelectReplacementLicenseAsync holds the shared ranking rule. Private flag and timestamp
 * fields suppress duplicate alerts while one is still awaited.
 */
using DorneBex.Core;
using DorneBex.Licensing.Exceptions;
using System.Linq;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Properties;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.WebApi.Shared.Models.Dtos;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;

namespace DorneBex.Licensing.Subscription;

/// <summary>
/// Orchestrates license activation and validation flow, including user-facing notifications and progress indicators.
/// </summary>
public class LicenseFlowManager : ILicenseFlowManager, IDisposable
{
    /// <summary>
    /// Provides the active user account, the per-product license assignment managers (looked up by
    /// TargetProduct) and the primary manager whose events drive most of this flow.
    /// </summary>
    private readonly IAccountManager _accountManager;
    private readonly ITrialManager _trialManager;
    private readonly INotificationService _notificationService;
    private readonly ILogger _logger;
    private readonly ILicensingSettings _settings;
    private readonly IAnalytics _analytics;

    /// <summary>
    /// Gates the prompts that are shown when no license is selected and the expiring-license
    /// alerts. It also decides whether a token refresh failure with no active account reruns
    /// RunStartupFlowAsync.
    /// </summary>
    private bool _isApplicationStartup = true;
    /// <summary>
    /// Time when the invalid-license alert was last started. ShowInvalidLicenseMessage uses it to
    /// skip repeat calls that arrive within five minutes while the alert is still pending.
    /// </summary>
    private DateTime? _invalidLicenseLastDisplayed;
    /// <summary>
    /// Set only while the invalid-subscription alert is being awaited, so concurrent
    /// InvalidSubscriptionException failures do not stack alerts.
    /// </summary>
    private bool _invalidSubscriptionNotificationIsDisplayed;
    /// <summary>
    /// Set only while the device removal flow runs, so repeated DeviceLimitReached events do not
    /// open a second device list.
    /// </summary>
    private bool _deviceLimitNotificationIsDisplayed;

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseFlowManager"/> class.
    /// </summary>
    /// <param name="accountManger">The account manager.</param>
    /// <param name="notificationService">The notification service.</param>
    /// <param name="settings">The licensing settings.</param>
    public LicenseFlowManager(
        IAccountManager accountManger,
        ITrialManager trialManager,
        INotificationService notificationService,
        ILogger<LicenseFlowManager> logger,
        ILicensingSettings settings,
        IAnalytics analytics)
    {
        _accountManager = accountManger.ThrowIfNull(nameof(accountManger));
        _trialManager = trialManager.ThrowIfNull(nameof(trialManager));
        _notificationService = notificationService.ThrowIfNull(nameof(notificationService));
        _logger = logger.ThrowIfNull(nameof(logger));
        _settings = settings.ThrowIfNull(nameof(settings));
        _analytics = analytics.ThrowIfNull(nameof(analytics));

        // These subscriptions must be removed in Dispose; otherwise the account manager keeps this
        // instance alive and keeps calling its handlers.
        _accountManager.AuthenticationSucceeded += OnAuthenticationSucceeded;
        _accountManager.DeviceOfflineDetected += OnDeviceOfflineDetected;
        _accountManager.PrimaryLicenseManager.LicenseAssignmentsUpdated += OnPrimaryLicenseAssignmentsUpdated;
        _accountManager.PrimaryLicenseManager.AcquireLicenseCompleted += OnAcquireLicenseCompleted;

        // Device limit events are handled for every product's manager, while assignment updates,
        // acquire results and token refresh failures are taken only from the primary manager.
        foreach (var licenseManager in _accountManager.LicenseAssignmentManagers.Values)
        {
            licenseManager.DeviceLimitReached += OnDeviceLimitReached;
        }

        _accountManager.PrimaryLicenseManager.TokenRefreshFailed += OnTokenRefreshFailed;
        _trialManager.ActivateSubscriptionTrialCompleted += OnActivateSubscriptionTrialCompleted;
    }

    /// <inheritdoc/>
    public async Task RunStartupFlowAsync()
    {
        _logger.LogDebug("Checking {0} license state", _settings.PrimaryProduct);
        var licenseManager = _accountManager.LicenseAssignmentManagers[_settings.PrimaryProduct];
        // With no active user account there is nothing to check, so the flow stops with an
        // exception that the caller has to handle.
        var userAccount = await _accountManager.RefreshActiveUserAccount() ?? throw new InvalidOperationException();

        // Only a license the user has selected counts as active; an unselected valid license takes
        // the branch below.
        var license = (await licenseManager.GetLocalValidLicenseAssignments(userAccount))
            .FirstOrDefault(la => la.IsSelected);

        if (license is null)
        {
            // A second query separates two cases: valid licenses exist but none is selected (offer
            // a replacement or the menu), or no valid license exists at all.
            var anyValidButNotSelected = (await licenseManager.GetLocalValidLicenseAssignments(userAccount)).Any();

            if (anyValidButNotSelected)
            {
                // Returns false at once when AutoSelectBestLicense is off, so the menu is the
                // fallback in that case.
                if (await TryAutoSelectReplacementLicenseAsync(_settings.PrimaryProduct))
                {
                    return;
                }
                else
                {
                    if (_isApplicationStartup)
                    {
                        await _notificationService.ShowUserAccountMenu();
                    }
                }
            }
            else
            {
                if (_isApplicationStartup)
                {
                    await ShowNoLicenseFoundNotification(userAccount);
                }
            }
            return;
        }

        if (license.SubscriptionIsExpired)
        {
            var now = DateTime.UtcNow;
            // Expiry is re-checked against the token's own expiration date in UTC. Licenses whose
            // token has the Admin scope are kept even after that date.
            if (license.LicenseToken?.SubscriptionExpirationDate.HasValue == true &&
                now >= license.LicenseToken!.SubscriptionExpirationDate.Value &&
                !license.LicenseToken.HasScope(LicenseScope.Admin))
            {
                _logger.LogWarning("Deactivating license because it is expired");
                await licenseManager.DeactivateLicenseAsync(license);
                // The deactivated license is excluded so the auto-select cannot pick the same
                // assignment again.
                if (!await TryAutoSelectReplacementLicenseAsync(_settings.PrimaryProduct, license))
                {
                    await ShowNoValidLicensesUserAccountMenu(
                        Resources.LicenseFlowManager_LicenseHasExpired,
                        Resources.LicenseFlowManager_NoValidLicensesAvailable);
                }
                return;
            }
        }

        // A license with no token skips this local validation and goes on to the expiry warnings.
        if (license.LicenseToken is not null &&
            !await _accountManager.ValidateTokenLocallyAsync(license.LicenseToken, _logger))
        {
            await licenseManager.DeactivateLicenseAsync(license);
            if (!await TryAutoSelectReplacementLicenseAsync(license.TargetProduct, license))
            {
                await ShowInvalidLicenseMessage(userAccount);
            }
            return;
        }

        if (_isApplicationStartup)
        {
            // Passing showManageLicensesButton adds a button that opens the user account menu from
            // the expiry alert.
            await ShowExpiringLicensesNotificationsAsync(userAccount, _settings.PrimaryProduct, showManageLicensesButton: true);
        }
    }

    /// <summary>
    /// Shows a progress indicator during interactive authentication. On failure it adds a warning
    /// alert and the account menu. The finally block hides the progress indicator on success, on
    /// failure and when an exception occurs.
    /// </summary>
    private async Task AuthenticateUserAsync()
    {
        var progress = await _notificationService.ShowProgress("User Authentication Required");

        try
        {
            var authenticationSuccessful = await _accountManager.AuthenticateUserAsync();

            if (authenticationSuccessful)
            {
                progress.UpdateStatus("Authentication Successful!");
                return;
            }

            progress.UpdateStatus("Authentication Failed.  Please Try Again.");

            await _notificationService.ShowWarningAlert("Authentication Failed", "Authentication has failed and this instance of the application is unable to activate a license.");
            await _notificationService.ShowUserAccountMenu();
        }
        finally
        {
            await progress.Hide();
        }
    }

    private async Task ShowSuccessfulAuthenticationNotifications(TargetProduct product)
    {
        var userAccount = (await _accountManager.RefreshActiveUserAccount()).CheckNull().WithMessage("Active User Account not found");

        // Draws from the account's full assignment list, not the local valid list, and keeps
        // Valid, Trial and Perpetual assignments for the requested product.
        var licenses = userAccount.LicenseAssignments
            .Where(la => (la.Status is LicenseAssignmentStatus.Valid or LicenseAssignmentStatus.Trial or LicenseAssignmentStatus.Perpetual)
                && la.TargetProduct == product)
            .ToList();

        if (!licenses.Any())
        {
            await ShowNoLicenseFoundNotification(userAccount);
            return;
        }
        else if (_settings.AutoSelectBestLicense)
        {
            var progress = await _notificationService.ShowProgress("Activating License", true);

            try
            {
                // Descending order on a bool puts true first. Valid licenses rank above Perpetual
                // ones, then the latest ExpirationDate wins. Example: a Trial ending in six months
                // and a Valid ending next week gives the Valid one.
                var license = licenses
                    .OrderByDescending(la => la.Status == LicenseAssignmentStatus.Valid)
                    .ThenByDescending(la => la.Status == LicenseAssignmentStatus.Perpetual)
                    .ThenByDescending(la => la.ExpirationDate)
                    .First();

                _logger.LogInformation("Automatically selecting best available license: {0} (Status: {1})", license.LicenseName, license.Status);
                await _accountManager.LicenseAssignmentManagers[license.TargetProduct].AcquireAndActivateLicense(license);
            }
            finally
            {
                await progress.Hide();
            }
        }
        else if (licenses.Count == 1)
        {
            // With automatic best selection off, a single candidate is still activated without
            // asking, because there is nothing to choose.
            _logger.LogInformation("Automatically selecting the only available license assignment for this user");
            var license = licenses.First();
            await _accountManager.LicenseAssignmentManagers[license.TargetProduct].AcquireAndActivateLicense(license);
        }
        else
        {
            // Several candidates and no auto-selection leave the choice to the user through the
            // account menu.
            _logger.LogWarning("Multiple license assignments detected. User selection is required.");
            await _notificationService.ShowUserAccountMenu();
        }

        // Both _settings.AutoSelectBestLicense and 1 license can activate the primary product target license.
        // So we can't just cascade to show warnings in this function - we need to return here and handle warnings in separate functions
        await ShowExpiringLicensesNotificationsAsync(userAccount, product);
    }

    /// <summary>
    /// Whatever account is passed, this only opens the user account menu.
    /// </summary>
    private async Task ShowNoLicenseFoundNotification(UserAccount? userAccount)
    {
        await _notificationService.ShowUserAccountMenu();
    }

    private async Task ShowAcquireLicenseSucceededNotification(LicenseAssignment licenseAssignment)
    {
        // use trial/subscription end on license assignment
        var expirationDate =
            !licenseAssignment.InTrialPeriod ? licenseAssignment.ExpirationDate.ToShortDateString() : licenseAssignment.TrialEndsAt?.ToShortDateString();

        await _notificationService.ShowSuccessToast(string.Format(Resources.LicenseFlowManager_LicenseSuccessfullyActivated, licenseAssignment.LicenseName, expirationDate));
    }

    private async Task ShowDeviceLimitReachedNotification(LicenseAssignment licenseAssignment)
    {
        // Drops the event while a device list from an earlier event is still open.
        if (_deviceLimitNotificationIsDisplayed)
        {
            _logger.LogDebug("Device limit reached notification is already displayed, skipping duplicate");
            return;
        }

        // The flag is cleared in finally, so an exception from analytics or from the removal flow
        // cannot leave later events blocked forever.
        _deviceLimitNotificationIsDisplayed = true;
        try
        {
            // Records the account and assignment ids so device-limit hits can be counted per user
            // and per license.
            _analytics.TrackEvent("device-limit-reached", new Dictionary<string, string> { { "user", licenseAssignment.UserAccountId }, { "license", licenseAssignment.LicenseAssignmentId } });

            await RunDeviceRemovalFlowAsync(licenseAssignment);
        }
        finally
        {
            _deviceLimitNotificationIsDisplayed = false;
        }
    }

    private async Task ShowAcquireLicenseFailedNotification()
    {
        await _notificationService.ShowWarningToast(Resources.LicenseFlowManager_CouldNotActivateSelectedLicense);
    }

    /// <summary>
    /// Same decision sequence as RunStartupFlowAsync but for any product. It reads the local valid
    /// list once and reuses it for both the selected lookup and the any-valid test.
    /// </summary>
    private async Task CheckLicenseValidationAndNotify(TargetProduct product)
    {
        _logger.LogDebug("Checking {0} license state", product);
        var licenseManager = _accountManager.LicenseAssignmentManagers[product];

        var userAccount = await _accountManager.RefreshActiveUserAccount() ?? throw new InvalidOperationException();
        var local = await licenseManager.GetLocalValidLicenseAssignments(userAccount);
        var license = local.FirstOrDefault(la => la.IsSelected);

        if (license is null)
        {
            var anyValid = local.Any();

            // The && short-circuits, so no replacement attempt (and no progress indicator) happens
            // when nothing valid exists locally.
            if (anyValid && await TryAutoSelectReplacementLicenseAsync(product))
            {
                return;
            }
            else
            {
                if (anyValid)
                {
                    if (_isApplicationStartup)
                    {
                        await _notificationService.ShowUserAccountMenu();
                    }
                }
                else
                {
                    if (_isApplicationStartup)
                    {
                        await ShowNoLicenseFoundNotification(userAccount);
                    }
                }
            }
            return;
        }

        // The comparison with a nullable date is false when the token or its date is null, so
        // HasScope is reached only for a non-null token.
        if (license.SubscriptionIsExpired &&
            DateTime.UtcNow >= license.LicenseToken?.SubscriptionExpirationDate &&
            !license.LicenseToken.HasScope(LicenseScope.Admin))
        {
            _logger.LogWarning("Deactivating license because it is expired");
            await licenseManager.DeactivateLicenseAsync(license);
            if (await TryAutoSelectReplacementLicenseAsync(product, license))
            {
                return;
            }
            else
            {
                // Reached only when the expired license was deactivated and no other local valid
                // license could be activated.
                await ShowNoValidLicensesUserAccountMenu(
                    Resources.LicenseFlowManager_LicenseHasExpired,
                    Resources.LicenseFlowManager_NoValidLicensesAvailable);
            }
            return;
        }

        if (license.LicenseToken is not null &&
            !await _accountManager.ValidateTokenLocallyAsync(license.LicenseToken, _logger))
        {
            // A token rejected by local validation is treated like a remote deactivation: the
            // license is dropped and a replacement is tried before the user is warned.
            await licenseManager.DeactivateLicenseAsync(license);
            if (await TryAutoSelectReplacementLicenseAsync(license.TargetProduct, license))
            {
                return;
            }
            await ShowInvalidLicenseMessage(userAccount);
            return;
        }

        if (_isApplicationStartup)
        {
            await ShowExpiringLicensesNotificationsAsync(userAccount, product, showManageLicensesButton: true);
        }
    }

    private async Task ShowInvalidLicenseMessage(UserAccount? userAccount)
    {
        // Example: if an alert started at time T is still awaited at T+2 minutes, this call
        // returns. At T+6 minutes, or once the alert has finished, a new alert is shown.
        if (_invalidLicenseLastDisplayed != null)
        {
            if (_invalidLicenseLastDisplayed.Value.AddMinutes(5) > DateTime.Now)
            {
                _logger.LogDebug("Invalid license message is already displayed.");
                return;
            }
        }

        // We need a minimum time between show invalid license messages.  It's important not to repeatedly display the invalid
        // license message, so we keep track of when it was last displayed.
        _invalidLicenseLastDisplayed = DateTime.Now;

        try
        {
            await ShowNoValidLicensesUserAccountMenu(Resources.LicenseFlowManager_FailedToValidateLicense, Resources.LicenseFlowManager_LicenseRemotelyDeativated);
        }
        finally
        {
            // Clearing the timestamp after the alert completes means the five-minute window only
            // applies while an earlier alert is still pending.
            _invalidLicenseLastDisplayed = null;
        }
    }

    // ---------- Centralized auto-select helper ----------
    /// <summary>
    /// Attempts to automatically select and activate a replacement license.
    /// Does nothing unless automatic selection of the best license is enabled.
    /// </summary>
    /// <param name="product">The product to find a license for.</param>
    /// <param name="excludeLicense">Optional license to exclude from selection.</param>
    /// <returns><c>true</c> if a replacement license was activated; otherwise, <c>false</c>.</returns>
    private async Task<bool> TryAutoSelectReplacementLicenseAsync(TargetProduct product, LicenseAssignment? excludeLicense = null)
    {
        // With the setting off, no progress indicator appears and callers fall back to their own
        // prompts.
        if (!_settings.AutoSelectBestLicense)
        {
            return false;
        }

        var progress = await _notificationService.ShowProgress("Activating License", true);

        try
        {
            // The account is refreshed here, not passed in, so the candidates reflect any merge or
            // deactivation just performed by the caller.
            var userAccount = await _accountManager.RefreshActiveUserAccount();
            if (userAccount is null)
            {
                return false;
            }

            var licenseManager = _accountManager.LicenseAssignmentManagers[product];

            // Assignments are compared by LicenseAssignmentId, so a different object for the
            // excluded assignment is still filtered out.
            var candidates = (await licenseManager.GetLocalValidLicenseAssignments(userAccount))
                .Where(la =>
                    (excludeLicense == null ||
                    la.LicenseAssignmentId != excludeLicense.LicenseAssignmentId)
                ).ToList();

            if (!candidates.Any())
            {
                return false;
            }

            // Same ranking as ShowSuccessfulAuthenticationNotifications: Valid first, then
            // Perpetual, then the latest ExpirationDate.
            var license = candidates
                .OrderByDescending(la => la.Status == LicenseAssignmentStatus.Valid)
                .ThenByDescending(la => la.Status == LicenseAssignmentStatus.Perpetual)
                .ThenByDescending(la => la.ExpirationDate)
                .First();

            _logger.LogInformation("Auto-selecting replacement license: {0} (Status: {1})", license.LicenseName, license.Status);
            await _accountManager.LicenseAssignmentManagers[license.TargetProduct].AcquireAndActivateLicense(license);
            // True is returned only after activation completes; an exception from
            // AcquireAndActivateLicense propagates after the finally hides the progress indicator.
            return true;
        }
        finally
        {
            await progress.Hide();
        }
    }

    /// <summary>
    /// The alert is awaited before the menu opens, so the user sees the reason first and then the
    /// list of licenses to choose from.
    /// </summary>
    private async Task ShowNoValidLicensesUserAccountMenu(string alertCaption, string alertMessage)
    {
        await _notificationService.ShowWarningAlert(alertCaption, alertMessage);
        await _notificationService.ShowUserAccountMenu();
    }

    private async Task RunDeviceRemovalFlowAsync(LicenseAssignment licenseAssignment)
    {
        try
        {
            // Any failure to fetch or show the device list becomes a logged error and a warning
            // toast instead of escaping into the event handler.
            await _notificationService.ShowDeviceList(licenseAssignment);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex);
            await _notificationService.ShowWarningToast(Resources.LicenseFlowManager_CannotRetrieveListOfDevices);
        }
    }

    /// <summary>
    /// Show alerts for expiring or expired licenses.<br/>
    /// Would be nice if we could just return a list of messages that we could use to show warnings in the calling function,
    /// but each caller is different and will require different concatenation logic to be usable for each.
    /// </summary>
    /// <param name="userAccount"></param>
    /// <param name="product"></param>
    /// <returns>Task</returns>
    private async Task ShowExpiringLicensesNotificationsAsync(UserAccount? userAccount, TargetProduct product, bool showManageLicensesButton = false)
    {
        // The account may be null here; it is passed to the license manager as given.
        var licenseManager = _accountManager.LicenseAssignmentManagers[product];
        var licenses = (await licenseManager.GetLocalValidLicenseAssignments(userAccount)).ToList();

        // === MULTIPLE LICENSES EXPIRE SOON ===
        var expiringLicenses = licenses.Where(la => la.SubscriptionIsExpiring).ToList();
        if (expiringLicenses.Any())
        {
            // The extra perpetual-license wording is added only when the settings allow perpetual
            // licenses; otherwise the format argument is empty.
            var perpetualMessage = _settings.SupportsPerpetualLicenses ? Resources.LicenseFlowManager_PerpetualLicenseMessage : string.Empty;

            if (showManageLicensesButton)
            {
                var la = expiringLicenses.First();
                // For a trial the trial end is shown; the null-conditional call below leaves the
                // date blank when that end date is missing.
                var expirationDate = !la.InTrialPeriod ? la.ExpirationDate : la.TrialEndsAt;

                // Example: one expiring license gives the named message with its date; three give
                // the plural message with the count 3.
                var message =
                        expiringLicenses.Count() == 1
                      ? string.Format(Resources.LicenseFlowManager_LicenseWillExpireMessage, la.LicenseName, expirationDate?.ToShortDateString(), perpetualMessage)
                      : string.Format(Resources.LicenseFlowManager_MultipleLicensesExpireSoonAlertMessage, expiringLicenses.Count(), perpetualMessage);

                // ShowUserAccountMenu is passed together with the Show Licenses and Dismiss
                // labels, which ties the extra button to opening the account menu.
                await _notificationService.ShowWarningAlert(
                    Resources.LicenseFlowManager_ExpiringLicenses,
                    message,
                    Resources.LicenseFlowManager_ShowLicenses,
                    Resources.Dismiss,
                    _notificationService.ShowUserAccountMenu);
            }
            else
            {
                // Without the button, the plural message is used even when only one license is
                // expiring.
                await _notificationService.ShowWarningAlert(
                    Resources.LicenseFlowManager_ExpiringLicenses,
                    string.Format(Resources.LicenseFlowManager_MultipleLicensesExpireSoonAlertMessage, expiringLicenses.Count(), perpetualMessage));
            }
        }
    }

    private async Task ShowActivateSubscriptionTrialCompletedNotifications(bool succeeded)
    {
        if (succeeded)
        {
            await SuccessfulSubscriptionTrialActivation();
        }
        else
        {
            await FailedSubscriptionTrialActivation();
        }
    }

    private async Task SuccessfulSubscriptionTrialActivation()
    {
        await _notificationService.ShowSuccessToast(Resources.LicenseFlowManager_TrialSuccessfullyActivated);
    }

    private async Task FailedSubscriptionTrialActivation()
    {
        await _notificationService.ShowWarningAlert(Resources.LicenseFlowManager_TrialActivationFailed, Resources.LicenseFlowManager_TrialActivationFailedAlertText);
    }

    private async Task ShowTokenRefreshFailedNotification(TargetProduct product, Exception ex)
    {
        // The account is refreshed first; without one there is no license to repair, so the full
        // startup flow is rerun instead unless start-up is still marked as in progress.
        var userAccount = await _accountManager.RefreshActiveUserAccount();
        if (userAccount == null)
        {
            if (!_isApplicationStartup)
            {
                await RunStartupFlowAsync();
            }
            return;
        }

        // The currently selected license is captured before merging so that it can be excluded
        // from the replacement search below.
        var currentLicense = _accountManager.LicenseAssignmentManagers[product].SelectedLicense;

        var deviceIsOnline = await _accountManager.IsOnline();
        if (deviceIsOnline)
        {
            // When online, server-side assignments are merged first so the replacement search sees
            // licenses added or changed remotely.
            await _accountManager.FetchAndMergeAllLicenseAssignmentsAsync(userAccount);
        }

        // Only the two handled exception types lead to any action; any other failure only causes
        // the refresh and merge above.
        switch (ex)
        {
            // HARD: show invalid license unless a replacement license is activated
            case InvalidRefreshTokenException:
                if (await TryAutoSelectReplacementLicenseAsync(product, currentLicense))
                {
                    break;
                }
                await ShowInvalidLicenseMessage(userAccount);
                break;

            // SOFT (but single-shot by default): revoked in App-id portal, policy changed, or deleted from App-id portal
            case InvalidSubscriptionException:
                // While an earlier invalid-subscription alert is still pending, this failure is
                // ignored, including the replacement attempt.
                if (!_invalidSubscriptionNotificationIsDisplayed)
                {
                    // Try to auto-select replacement first
                    var didAutoSelect = await TryAutoSelectReplacementLicenseAsync(product, currentLicense);
                    if (!didAutoSelect)
                    {
                        _invalidSubscriptionNotificationIsDisplayed = true;
                        try
                        {
                            await ShowNoValidLicensesUserAccountMenu(
                               Resources.LicenseFlowManager_FailedToValidateLicense,
                               Resources.LicenseFlowManager_FailedToValidateLicenseAlertText);
                        }
                        finally
                        {
                            _invalidSubscriptionNotificationIsDisplayed = false;
                        }
                    }
                }
                break;
        }
    }

    private async Task ShowDeviceOfflineToast(string message)
    {
        await _notificationService.ShowWarningToast(message);
    }

    // ---------- Event Subscribers ----------
    private async void OnAuthenticationSucceeded(object? sender, AsyncEventArgs args)
    {
        // Each handler is async void and passes its work to the event args' HandleAsync instead of
        // returning a Task.
        await args.HandleAsync(async () =>
        {
            await ShowSuccessfulAuthenticationNotifications(_settings.PrimaryProduct);
        });
    }

    private async void OnPrimaryLicenseAssignmentsUpdated(object? sender, AsyncEventArgs args)
    {
        await args.HandleAsync(async () =>
        {
            await CheckLicenseValidationAndNotify(_settings.PrimaryProduct);
        });
    }

    private async void OnDeviceLimitReached(object? sender, DeviceLimitReachedEventArgs args)
    {
        await args.HandleAsync(async () =>
        {
            await ShowDeviceLimitReachedNotification(args.LicenseAssignment);
        });
    }

    private async void OnAcquireLicenseCompleted(object? sender, AcquireLicenseEventArgs args)
    {
        // The Succeeded flag chooses between the success toast, which names the license, and the
        // generic failure toast.
        if (args.Succeeded)
        {
            await args.HandleAsync(async () =>
            {
                await ShowAcquireLicenseSucceededNotification(args.LicenseAssignment);
            });
        }
        else
        {
            await args.HandleAsync(async () =>
            {
                await ShowAcquireLicenseFailedNotification();
            });
        }
    }

    private async void OnActivateSubscriptionTrialCompleted(object? sender, ActivateSubscriptionTrialEventArgs args)
    {
        await args.HandleAsync(async () =>
        {
            await ShowActivateSubscriptionTrialCompletedNotifications(args.Successful);
        });
    }

    private async void OnDeviceOfflineDetected(object? sender, DeviceOfflineDetectedEventArgs args)
    {
        await args.HandleAsync(async () =>
        {
            await ShowDeviceOfflineToast(args.Message);
        });
    }

    private async void OnTokenRefreshFailed(object? sender, TokenRefreshFailedEventArgs args)
    {
        // The failing manager's TargetProduct decides which product is repaired, so a sender that
        // is not a license manager is logged and ignored.
        var licenseManager = sender as ILicenseAssignmentManager;
        if (licenseManager == null)
        {
            _logger.LogError("Token refresh failed was not received by a license manager");
            return;
        }
        await args.HandleAsync(async () =>
        {
            await ShowTokenRefreshFailedNotification(licenseManager.TargetProduct, args.Exception);
        });
    }

    public void Dispose()
    {
        // Detaches from the account manager, from every license assignment manager and from the
        // trial manager. This mirrors the constructor, so events raised after disposal no longer
        // reach this instance.
        _accountManager.AuthenticationSucceeded -= OnAuthenticationSucceeded;
        _accountManager.DeviceOfflineDetected -= OnDeviceOfflineDetected;

        foreach (var licenseManager in _accountManager.LicenseAssignmentManagers.Values)
        {
            licenseManager.TokenRefreshFailed -= OnTokenRefreshFailed;
            licenseManager.LicenseAssignmentsUpdated -= OnPrimaryLicenseAssignmentsUpdated;
            licenseManager.DeviceLimitReached -= OnDeviceLimitReached;
            licenseManager.AcquireLicenseCompleted -= OnAcquireLicenseCompleted;
        }

        _trialManager.ActivateSubscriptionTrialCompleted -= OnActivateSubscriptionTrialCompleted;
    }
}
