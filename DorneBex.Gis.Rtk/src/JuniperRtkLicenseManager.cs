/*
 * Activates, refreshes and supplies tokens for the active account's Juniper RTK license, working
 * through the account manager's license assignment manager for that product. ActivateLicense
 * fetches and merges the account's assignments, drops expired ones, puts the selected one first
 * and passes the list to AutoSelectJuniperRtkLicenseAssignment, which tries each candidate through
 * TryAcquireLicenseToken. When a license is reported as in use on another device, devices idle for
 * over two hours are deactivated and acquisition is retried; if that fails, the notification
 * service shows a device list for the user. Success is judged by reading back
 * LicenseManager.SelectedLicense after each acquisition. RefreshLicenseToken needs an activated
 * license owned by the active account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Licensing.Exceptions;
using DorneBex.Licensing.Ioc;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;
using ILicenseManager = DorneBex.Licensing.Subscription.Interfaces.ILicenseAssignmentManager;


namespace DorneBex.Gis.Rtk;

public class JuniperRtkLicenseManager
{
    private IAccountManager accountManager;
    private IAuthorizationTokenProvider tokenProvider;
    private INotificationService notificationService;
    private ILogger<JuniperRtkLicenseManager> logger;

    public JuniperRtkLicenseManager(IAccountManager accountManager, IAuthorizationTokenProvider tokenProvider,
        INotificationService notificationService, ILogger<JuniperRtkLicenseManager> logger)
    {
        this.accountManager = accountManager;
        this.tokenProvider = tokenProvider;
        this.notificationService = notificationService;
        this.logger = logger;
    }


    /// <summary>
    /// License manager for Juniper RTK
    /// </summary>
    public ILicenseManager LicenseManager =>
        accountManager.LicenseAssignmentManagers[TargetProduct.JuniperRtk];
    
    /// <summary>
    /// The active Juniper RTK license assignment
    /// </summary>
    /// <returns>
    /// The license assignment activated for Juniper RTK. If there are Juniper RTK licenses but not yet activated,
    /// this will return null.
    /// </returns>
    public LicenseAssignment ActiveLicense => LicenseManager.SelectedLicense;

    /// <summary>
    /// Activates an RTK license assignment of the active account.
    /// </summary>
    /// <returns>Task returning activated license assignment</returns>
    /// <exception cref="LicenseNotSelectedException">Thrown when no valid license could be activated.</exception>
    public async Task<LicenseAssignment> ActivateLicense()
    {
        // Both the remote fetch and the later ownership check depend on a signed-in account, so
        // activation stops here without one.
        var activeAccount = accountManager.ActiveAccount;
        if (activeAccount == null)
        {
            throw new AccountTokenNotAvailableException("No active account found. Please sign in and try again.");
        }

        logger.LogDebug("Fetching remote RTK license assignments");
        var licenseAssignments = await accountManager.FetchAndMergeAllLicenseAssignmentsAsync(activeAccount, TargetProduct.JuniperRtk);
        // Expired assignments are dropped and the selected one moved to the front, since
        // OrderByDescending on a bool puts true before false; assignments for other products are
        // left for the auto-select loop to skip.
        var licenseAssignment = licenseAssignments
            .Where(la => !la.SubscriptionIsExpired)
            .OrderByDescending(t => t.IsSelected)
            .ToList();
        if (licenseAssignment.Count == 0)
        {
            // Nothing usable remains: an expired RTK assignment means the subscription lapsed,
            // otherwise the account has none, and the two cases get different exceptions.
            if (licenseAssignments.Any(la => la.TargetProduct == TargetProduct.JuniperRtk && la.SubscriptionIsExpired))
            {
                throw new InvalidSubscriptionException("RTK Subscription expired");
            }
            throw new NoLicenseAssignmentsException("No RTK licenses found for the active account. Please purchase or activate a trial subscription and try again.");
        }
        
        // Returns null instead of throwing when no candidate could be activated; the check below
        // turns that into LicenseNotSelectedException.
        var activeLicenseAssignment = await AutoSelectJuniperRtkLicenseAssignment(licenseAssignment);

        // The null-conditional covers a null result, and the token is checked again so a license
        // with a missing or expired token is never returned as active.
        if (activeLicenseAssignment?.LicenseToken == null || activeLicenseAssignment.LicenseToken.IsExpired)
        {
            logger.LogWarning("Failed to activate an RTK license");
            throw new LicenseNotSelectedException("Failed to activate RTK license. Please select a valid license.");
        }

        return activeLicenseAssignment;
    }

    /// <summary>
    /// Returns the first license whose token could be acquired, or null. Errors are kept in ex
    /// rather than thrown so later candidates still get a try; a later failure overwrites an
    /// earlier one, and a device-limit outcome replaces all of them.
    /// </summary>
    private async Task<LicenseAssignment> AutoSelectJuniperRtkLicenseAssignment(
        IList<LicenseAssignment> licenseAssignments)
    {
        Exception? ex = null;
        var deviceLimitedLicenses = new List<LicenseAssignment>();
        // The ranks put Valid (formerly Active) licenses before every other status. OrderBy is
        // stable, so licenses of equal rank keep the selected-first order from the caller.
        var sortedLicenses = licenseAssignments
            .OrderBy(la => la.Status switch
            {
                LicenseAssignmentStatus.Valid => 2,
                _ => 4
            });

        foreach (var activeLicenseAssignment in sortedLicenses)
        {
            if (activeLicenseAssignment.TargetProduct != TargetProduct.JuniperRtk)
            {
                continue;
            }

            // The current caller has already filtered these out, but an expired license found here
            // is logged and recorded as the error without attempting acquisition.
            if (activeLicenseAssignment.SubscriptionIsExpired)
            {
                logger.LogWarning("RTK license assignment {0} expired on {1}", activeLicenseAssignment.LicenseAssignmentId, activeLicenseAssignment.ExpirationDate);
                ex = new InvalidSubscriptionException($"RTK license expired on {activeLicenseAssignment.ExpirationDate}. Reactivate subscription.");
                continue;
            }

            try
            {
                var result = await TryAcquireLicenseToken(activeLicenseAssignment);
                // true means the token is active and selected; null is treated as the license
                // being in use on another device; false moves on to the next candidate without
                // recording an error.
                if (result == true)
                {
                    return LicenseManager.SelectedLicense;
                }

                if (result == null)
                {
                    logger.LogWarning(
                        "RTK license {0} is already activated on another device",
                        activeLicenseAssignment.LicenseName);

                    // Fetch devices once before the deactivate loop.
                    var devices = (await LicenseManager.FetchDevicesAsync(activeLicenseAssignment)).ToList();

                    // Auto-deactivate devices that haven't been used recently.
                    foreach (var device in devices)
                    {
                        // Local time is compared with RefreshTokenLastUsed: a device last used 3
                        // hours ago gives 3.0 > 2.0 and is deactivated, while one used exactly 2
                        // hours ago is kept.
                        if ((DateTime.Now - device.RefreshTokenLastUsed).TotalHours > 2.0)
                        {
                            logger.LogDebug(
                                "Auto-deactivating idle device {0} (last used {1})", device.Name,
                                device.RefreshTokenLastUsed);
                            await LicenseManager.DeactivateLicenseAsync(activeLicenseAssignment, device.Id);
                            // Each deactivation frees a seat, so acquisition is retried at once
                            // and returns on the first success, leaving any remaining idle devices
                            // active.
                            if ((await TryAcquireLicenseToken(activeLicenseAssignment)) == true)
                            {
                                return LicenseManager.SelectedLicense;
                            }
                        }
                    }

                    // Reached when no idle device freed a seat; the license is kept for the device
                    // selection dialog below.
                    deviceLimitedLicenses.Add(activeLicenseAssignment);
                }
            }
            catch (Exception licenseEx)
            {
                // Failures from acquisition, device fetch or deactivation affect only this
                // license; the loop continues with the next one.
                ex = licenseEx;
            }
        }

        if (deviceLimitedLicenses.Count > 0)
        {
            logger.LogDebug(
                "All {0} RTK license(s) hit device limit — showing device selection dialog",
                deviceLimitedLicenses.Count);

            // The dialog's result alone is not trusted: the selection is read back and accepted
            // only with a present, unexpired token.
            if (await notificationService.ShowDeviceList(deviceLimitedLicenses))
            {
                var chosenLicense = LicenseManager.SelectedLicense;
                if (chosenLicense?.LicenseToken != null && !chosenLicense.LicenseToken.IsExpired)
                {
                    return chosenLicense;
                }
            }

            // Replaces any earlier error and carries the first device-limited license.
            ex = new DeviceLimitReachedException("RTK device limit reached", deviceLimitedLicenses[0]);
        }

        // Network failures are logged as warnings and other errors as errors; with no recorded
        // error only a generic warning is written.
        if (ex != null)
        {
            if (ex.IsNetworkException())
            {
                logger.LogWarning(ex, "Network failure. Cannot activate RTK license");
            }
            else
            {
                logger.LogError(ex, "Failed to select Juniper RTK license");
            }
        }
        else
        {
            logger.LogWarning("Failed auto select Juniper RTK license");
        }

        return null;
    }

    /// <summary>
    /// Refresh the license token for the Juniper RTK license assignment
    /// </summary>
    /// <exception cref="LicenseNotSelectedException"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task<LicenseToken?> RefreshLicenseToken()
    {
        var license = ActiveLicense;
        if (license == null)
        {
            throw new LicenseNotSelectedException("An RTK license must be active before it can be refreshed");
        }

        // With no active account the right side is null, so the check fails unless the license's
        // own user id is also null.
        if (license.UserAccountId != accountManager.ActiveAccount?.UserAccountId)
        {
            logger.LogWarning("License assignment user ID {0} does not match active account id '{1}'", license.UserAccountId, accountManager.ActiveAccount?.UserAccountId);
            throw new InvalidOperationException("License assignment does not belong to the user active account");
        }

        // Read before the refresh so that a null result can be told apart: a token that existed
        // and is now gone is logged as revoked.
        var hadLicenseToken = license.HasLicenseToken;
        // The result, null included, is passed straight through to the caller.
        var licenseToken = await LicenseManager.GetValidLicenseToken(license, forceRefresh: true);
        if (licenseToken == null && hadLicenseToken)
        {
            logger.LogWarning("License token has been revoked");
        }

        return licenseToken;
    }

    /// <summary>
    /// Get a token that can be used to authorize an RTK API request
    /// </summary>
    /// <returns>
    /// If a license has been activated, this token will be the active license token, if the current license
    /// is not expired. If the license is expired, the access token of the user account will be returned.
    /// If no license has been activated, this will return the user account's access token.
    /// </returns>
    public async Task<string> GetBestAvailableToken()
    {
        // Delegates to the token provider; this method reads no RTK license state itself.
        var token = await tokenProvider.GetBestAvailableToken();
        return token;
    }

    private async Task<bool?> TryAcquireLicenseToken(LicenseAssignment assignment)
    {
        logger.LogDebug("Attempting to acquire license token for {0}", assignment.LicenseName);

        // No-op callback, since the selection is checked directly after the call instead.
        Task NotifyLicenseSelected(LicenseAssignment _) => Task.CompletedTask;

        var token = await LicenseManager.AcquireAndActivateLicense(assignment, NotifyLicenseSelected);

        if (token == null)
        {
            // A null token is what the auto-select loop reads as the license being in use
            // elsewhere.
            return null;
        }

        // The selected license must hold this same token, compared with !=, and it must be
        // unexpired; otherwise the attempt counts as false.
        if (LicenseManager.SelectedLicense?.LicenseToken == null ||
            LicenseManager.SelectedLicense.LicenseToken != token ||
            LicenseManager.SelectedLicense.LicenseToken.IsExpired)
        {
            logger.LogError("Failed to acquire license token for RTK");
            return false;
        }

        return true;
    }
}
