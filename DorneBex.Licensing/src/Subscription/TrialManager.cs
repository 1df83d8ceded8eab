using DorneBex.Licensing.Exceptions;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Properties;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;

namespace DorneBex.Licensing.Subscription;

/// <inheritdoc cref="DorneBex.Licensing.Subscription.Interfaces.ITrialManager"/>
public class TrialManager : ITrialManager
{
    /// <summary>
    /// the authentication service
    /// </summary>
    private IAuthenticationService _authenticationService;

    /// <summary>
    /// the license manager service
    /// </summary>
    private ILicenseManagerService _licenseManagerService;

    /// <summary>
    /// The user account manager for the application
    /// </summary>
    private IAccountManager _accountManager;

    /// <summary>
    /// the logger
    /// </summary>
    private ILogger<TrialManager> _logger;

    /// <summary>
    /// Constructor that accepts the required services via dependency injection
    /// </summary>
    /// <param name="authenticationService">The authentication service</param>
    /// <param name="licenseManagerService">The license manager service</param>
    /// <param name="accountManager">The account manager</param>
    /// <param name="logger">the logger for this instance</param>
    public TrialManager(
        IAuthenticationService authenticationService,
        ILicenseManagerService licenseManagerService,
        IAccountManager accountManager,
        ILogger<TrialManager> logger)
    {
        _authenticationService = authenticationService;
        _licenseManagerService = licenseManagerService;
        _accountManager = accountManager;
        _logger = logger;
    }

    /// <inheritdoc/>
    public event EventHandler<ActivateSubscriptionTrialEventArgs> ActivateSubscriptionTrialCompleted;

    /// <inheritdoc/>
    public async Task StartTrialSubscriptionAsync(UserAccount userAccount, TargetProduct targetProduct)
    {
        // a trial can only be activated while online
        if (!await _accountManager.IsOnline(Resources.Trial_CannotActivateOffline))
        {
            return;
        }

        try
        {
            // Selection depends on the backend having created the trial, so it must run only after
            // activation succeeds.
            await ActivateTrialSubscriptionAsync(userAccount, targetProduct);
            await SelectTrialLicense(userAccount, targetProduct);
        }
        catch (Exception exception)
        {
            // Activation failures are logged and rethrown here as well as in
            // ActivateTrialSubscriptionAsync, so they appear in the log twice.
            _logger.LogError(exception, "Failed to start {0} trial subscription for {1}", targetProduct, userAccount.Email);
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task ActivateTrialSubscriptionAsync(UserAccount userAccount, TargetProduct targetProduct)
    {
        try
        {
            // Fetch fresh tokens with empty scopes to get ID token with all extension attributes
            var authenticatedUser = await _authenticationService.GetTokenSilentAsync(userAccount);
            await _licenseManagerService.ActivateTrialSubscriptionAsync(authenticatedUser.Token, targetProduct);
            await RaiseActivateTrialSubscriptionCompleted(true, targetProduct);
        }
        catch (Exception exception)
        {
            // Listeners are told about the failure before the exception is rethrown, so
            // subscribers see the outcome even when the caller does not catch it.
            _logger.LogWarning(exception, exception.Message);
            await RaiseActivateTrialSubscriptionCompleted(false, targetProduct);
            // rethrow
            throw;
        }
    }

    /// <inheritdoc/>
    public async Task SelectTrialLicense(UserAccount userAccount, TargetProduct targetProduct)
    {
        IReadOnlyList<LicenseAssignment> licenseAssignments = [];
        var attempt = 1;

        // try to acquire the license for a number of seconds based on the number of attempts
        while (!licenseAssignments.Any() && attempt < 8)
        {
            // wait for the trial license to be set-up
            await Task.Delay(2000 * attempt);

            // Looked up on every pass, after the delay, so each attempt uses whatever manager the
            // account manager holds at that moment.
            var licenseAssignmentManager = _accountManager.LicenseAssignmentManagers[targetProduct];

            // refresh license assignments so the trial license assignment is fetched
            await _accountManager.FetchAndMergeAllLicenseAssignmentsAsync(userAccount, targetProduct);

            // check if the new assignment is available
            if (await licenseAssignmentManager!.CurrentUserHasValidLicenseSelectedAsync())
            {
                _logger.LogInformation("Successfully activated trial license");
                return;
            }

            // fetch all valid license assignments
            licenseAssignments = await licenseAssignmentManager.GetLocalValidLicenseAssignments(userAccount);

            // if there are assignments available, select the first one
            if (licenseAssignments.Any())
            {
                // A null token means activation was refused because of the device limit. The loop
                // keeps going, but the assignment list is already non-empty, so it exits after
                // this pass.
                var token = await licenseAssignmentManager.AcquireAndActivateLicense(licenseAssignments.First());
                if (token != null)
                {
                    _logger.LogInformation("Successfully activated trial license");
                    return;
                }
                _logger.LogWarning("Trial license activation failed due to device limit");
            }

            attempt++;
            // Logged after the increment, so the count shown is one higher than the attempts
            // actually made.
            _logger.LogWarning("Trial license is not yet available after {0} attempts", attempt);
        }

        // Reached when no license was selected within the attempt limit, or when the device limit
        // blocked activation.
        throw new InvalidOperationException("Could not select trial license");
    }

    /// <summary>
    /// Raise the activate trial subscription completed event
    /// </summary>
    /// <param name="succeeded">whether the operation succeeded</param>
    /// <param name="targetProduct">the target product for which the definition was selected</param>
    /// <returns>the task</returns>
    private async Task RaiseActivateTrialSubscriptionCompleted(bool succeeded, TargetProduct targetProduct)
    {
        if (ActivateSubscriptionTrialCompleted != null)
        {
            // Handlers are awaited through InvokeAsync, so a slow subscriber delays both the
            // return of activation and the start of license selection.
            await ActivateSubscriptionTrialCompleted.InvokeAsync(this, new ActivateSubscriptionTrialEventArgs(succeeded, targetProduct));
        }
    }
}
