/*
 * Obtains, refreshes, checks and releases license tokens for one TargetProduct, and tells
 * listeners about each outcome through its events. AcquireAndActivateLicense is serialized by
 * _acquireSemaphore. It reuses a locally valid token or requests a new one from the license
 * service, then stores it through the account repository and marks it selected.
 * GetValidLicenseToken decides from the token's refresh window and the stale flag whether to call
 * GetTokenWithAutoRefreshWindow, which runs one refresh at a time under _semaphore. Once
 * _tokenIsStale is set, refreshes are triggered and tokens count as expired regardless of the
 * clock. The constructor subscribes to AccountManager so that signing out raises
 * SelectedLicenseChanged.
 */
using DorneBex.Core;
using DorneBex.Licensing.Exceptions;
using DorneBex.Licensing.Ioc;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Properties;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.WebApi.Shared.Models.Dtos;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.WebApi.Shared.Models.Requests;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.Licensing.Subscription;

public sealed partial class LicenseAssignmentManager : ILicenseAssignmentManager, IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Single-slot gate held for the whole of GetTokenWithAutoRefreshWindow.
    /// EvaluateIfRefreshNeedsTriggering reads its CurrentCount to avoid queuing another refresh
    /// while one is running.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Single-slot gate for AcquireAndActivateLicense. It is dropped while the user signs in, so a
    /// slow or interactive sign-in does not block other acquisitions.
    /// </summary>
    private readonly SemaphoreSlim _acquireSemaphore = new(1, 1);
    /// <summary>
    /// Holds 0 or 1 and is written with Interlocked and read with Volatile, so a flag set on one
    /// thread is seen on the others. A value of 1 makes TokenIsExpired return true and can force a
    /// refresh.
    /// </summary>
    private int _tokenIsStale;
    private readonly IAuthenticationService _authenticationService;
    private readonly ILicenseManagerService _licenseManagerService;
    private readonly IAccountRepository _accountRepository;
    private readonly IMachineIdProvider _machineIdProvider;
    private readonly AccountManager _accountManager;
    private readonly IApplicationPlatformProvider _app;
    private readonly ILicensingSettings _settings;

    public event EventHandler<AsyncEventArgs>? LicenseAssignmentsUpdated;

    public event EventHandler<SelectedLicenseChangedEventArgs>? SelectedLicenseChanged;

    public event EventHandler<DeviceLimitReachedEventArgs>? DeviceLimitReached;

    public event EventHandler<AcquireLicenseEventArgs>? AcquireLicenseCompleted;

    public event EventHandler<TokenRefreshFailedEventArgs>? TokenRefreshFailed;

    public event EventHandler<TokenRefreshSuccededEventArgs>? TokenRefreshSucceeded;
    public TargetProduct TargetProduct { get; }

    /// <summary>
    /// Looked up on every read, so it follows account switches. It is null when there is no active
    /// account or when the account has no entry for TargetProduct.
    /// </summary>
    public LicenseAssignment? SelectedLicense => _accountManager.ActiveAccount?.SelectedLicenses.GetValueOrDefault(TargetProduct);

    internal LicenseAssignmentManager(IAuthenticationService authenticationService,
        ILicenseManagerService licenseManagerService,
        IAccountRepository accountRepository,
        ILogger logger,
        IMachineIdProvider machineIdProvider,
        IApplicationPlatformProvider app,
        ILicensingSettings settings,
        AccountManager accountManager,
        TargetProduct targetProduct)
    {
        _authenticationService = authenticationService.ThrowIfNull(nameof(authenticationService));
        _licenseManagerService = licenseManagerService.ThrowIfNull(nameof(licenseManagerService));
        _accountRepository = accountRepository.ThrowIfNull(nameof(accountRepository));
        _logger = logger.ThrowIfNull(nameof(logger));
        _machineIdProvider = machineIdProvider.ThrowIfNull(nameof(machineIdProvider));
        _app = app.ThrowIfNull(nameof(app));
        _settings = settings.ThrowIfNull(nameof(settings));
        _accountManager = accountManager;
        TargetProduct = targetProduct;
        // The handler only reacts when the active account becomes null, so a sign-out tells
        // listeners that the selected license for this product has changed.
        _accountManager.ActiveAccountChanged += OnActiveAccountChanged;
    }

    #region EVENT HANDLERS

    /// <summary>
    /// Runs as async void because it is an event handler. The raise is handed to e.HandleAsync, and
    /// switching to another account raises nothing here.
    /// </summary>
    private async void OnActiveAccountChanged(object? sender, AsyncEventArgs e)
    {
        if (_accountManager.ActiveAccount == null)
        {
            await e.HandleAsync(async () => await RaiseSelectedLicenseChanged(TargetProduct));
        }
    }

    #endregion

    #region PUBLIC METHODS

    public void MarkLicenseTokenAsStale()
    {
        _logger.LogWarning("Marking license token as stale");
        // Sets the flag atomically, so later calls treat the current token as expired until a
        // refreshed token is stored.
        Interlocked.Exchange(ref _tokenIsStale, 1);
    }

    /// <summary>
    /// Checks to see if a user has access to a specific license's scope
    /// Important: 
    ///   This assumes it will be called by specific modules, 
    ///   though the scoped session token should be what really grants access
    /// </summary>
    /// <param name="scope"></param>
    /// <returns>True if the user has access, othewise returns false</returns>
    public async Task<bool> ActiveUserHasAccessTo(LicenseScope scope)
    {
        // Always get a new token before doing this
        var userAccount = await _accountManager.RefreshActiveUserAccount();
        // Trace: no account means false; an account with no selected assignment grants only
        // Subscription. With a selection, Subscription is always granted and other scopes need the
        // token's HasScope, so a null token gives false. The selection is read from the
        // assignments' IsSelected flag, not from SelectedLicense.
        if (userAccount == null) return false;

        // Set the selected license first
        var selectedLicense =
            userAccount.LicenseAssignments?.FirstOrDefault(x => x.IsSelected);

        // If no selected license is set, only the subscription scope grants access
        if (selectedLicense == null)
        {
            return scope == LicenseScope.Subscription;
        }

        // If it's a subscription scope, let's just always return them having access 
        if (scope == LicenseScope.Subscription) return true;

        // Check the selected license scope
        return selectedLicense.LicenseToken?.HasScope(scope) == true;
    }

    public async Task DeactivateLicenseAsync(LicenseAssignment assignment, string? deviceId = null)
    {
        // When offline, the method returns without deactivating anything; IsOnline receives the
        // offline message resource.
        var isOnline = await _accountManager.IsOnline(Resources.License_CannotDeactivateOffline);
        if (!isOnline)
            return;

        if (deviceId == null)
            deviceId = _machineIdProvider.GetMachineId();

        // Worked out before the server call and the local removal, so the decision reflects the
        // selection as it was on entry.
        var isApplicationsSelectedLicense = assignment.IsSelected || assignment.LicenseAssignmentId == SelectedLicense?.LicenseAssignmentId;
        
        // Signs in silently as the account that owns the assignment, which may differ from the
        // active account.
        var user = await _authenticationService
            .GetTokenSilentAsync(await _accountManager.GetUserAccountByUserAccountIdAsync(assignment.UserAccountId));
        var request = new DeactivateLicenseRequest(deviceId, assignment.LicenseAssignmentId);
        // An exception here propagates, so the local token is kept when the server deactivation
        // fails.
        await _licenseManagerService.DeactivateUserLicenseTokensAsync(user.Token, request);

        // in the case where the deactivation was an update - we need to remove the token locally.
        if (deviceId == _machineIdProvider.GetMachineId()) // if the device id is the same
        {
            // Runs only when the deactivated device is this machine. Deactivating another device
            // leaves local state alone.
            await _accountRepository.RemoveLicenseTokenAsync(assignment);
            if (isApplicationsSelectedLicense)
            {
                await RaiseSelectedLicenseChanged(TargetProduct);
            }
        }
    }


    public async Task<IEnumerable<DeviceDetails>> FetchDevicesAsync(LicenseAssignment assignment)
    {
        // Uses the owner account's token, as DeactivateLicenseAsync does, and returns the service
        // result unchanged.
        var user = await _authenticationService
            .GetTokenSilentAsync(await _accountManager.GetUserAccountByUserAccountIdAsync(assignment.UserAccountId));
        var devices = await _licenseManagerService.FetchDevicesAsync(user.Token, assignment);
        return devices;
    }

    /// <summary>
    /// The default overload never allows interactive sign-in.
    /// </summary>
    public Task<LicenseToken?> AcquireAndActivateLicense(LicenseAssignment assignment, Func<LicenseAssignment, Task>? onDeviceLimitReached = null) =>
        AcquireAndActivateLicense(assignment, onDeviceLimitReached, allowInteractiveSignIn: false);

    public async Task<LicenseToken?> AcquireAndActivateLicense(LicenseAssignment assignment, Func<LicenseAssignment, Task>? onDeviceLimitReached, bool allowInteractiveSignIn)
    {
        _logger.LogDebug("Acquiring license token for {0}", assignment.TargetProduct);
        await _acquireSemaphore.WaitAsync();
        bool ownsAcquireSemaphore = true;
        try
        {
            // The passed-in assignment may be an old copy, so the account's current instance with
            // the same ID replaces it; the argument is kept only when the account lacks it.
            var account = await _accountManager.GetUserAccountByUserAccountIdAsync(assignment.UserAccountId);

            // Get the newest License Assignment instance
            assignment = account.LicenseAssignments?.SingleOrDefault(x => x.LicenseAssignmentId == assignment.LicenseAssignmentId) ?? assignment;

            // Still valid not match locally fetch from remote...
            if (await IsLocalLicenseValid(assignment)
                && assignment.LicenseToken?.IsExpired == false)
            {
                // Fast path: a token that validates locally and is not expired is stored and
                // selected with no network call. This path does not raise AcquireLicenseCompleted.
                await _accountRepository.AddOrUpdateLicenseTokenAsync(account, assignment.LicenseToken).ConfigureAwait(false);
                assignment = await SetSelectedLicenseAssignmentAsync(assignment);
                return assignment.LicenseToken;
            }

            // Release before acquiring a new one
            _acquireSemaphore.Release();
            // Cleared right after the release, so the finally block does not release a second
            // time; releasing a full SemaphoreSlim throws SemaphoreFullException.
            ownsAcquireSemaphore = false;
            AuthenticatedUser user;
            try
            {
                // Runs outside the gate. Any failure raises AcquireLicenseCompleted with false and
                // is rethrown.
                user = await _authenticationService.GetTokenSilentAsync(account, allowInteractiveSignIn).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to acquire license");
                await RaiseAcquireLicenseCompleted(assignment, false);
                throw;
            }

            // We re-verify that the signed-in account matches the license assignment's owner,
            // so we never activate one account's license using another account's token.
            if (!string.Equals(user.Account.UserAccountId, account.UserAccountId, StringComparison.Ordinal))
            {
                _logger.LogWarning("Interactive sign-in returned a different account ({0}) than the license assignment owner ({1}); aborting activation", user.Account.UserAccountId, account.UserAccountId);
                await RaiseAcquireLicenseCompleted(assignment, false);
                // The check compares IDs ordinally. The exception carries the signed-in account's
                // email, and the failure event is raised before the throw.
                throw new LicenseAccountMismatchException(user.Account.Email, "Signed in as a different account than the one that owns this license.");
            }

            // Takes the gate again before touching the account and the license service.
            await _acquireSemaphore.WaitAsync();
            ownsAcquireSemaphore = true;

            // If we just signed in, re-load account in case it got updated...
            account = await _accountManager.GetUserAccountByUserAccountIdAsync(assignment.UserAccountId);
            // A concurrent caller may have stored a token while the gate was free, so the
            // assignment is resolved and checked again before a new token is requested.
            assignment = account.LicenseAssignments?.SingleOrDefault(x => x.LicenseAssignmentId == assignment.LicenseAssignmentId) ?? assignment;

            // Still valid not match locally fetch from remote...
            if (await IsLocalLicenseValid(assignment)
                && assignment.LicenseToken?.IsExpired == false)
            {
                await _accountRepository.AddOrUpdateLicenseTokenAsync(account, assignment.LicenseToken).ConfigureAwait(false);
                assignment = await SetSelectedLicenseAssignmentAsync(assignment);
                return assignment.LicenseToken;
            }

            try
            {
                var request = BuildCreateLicenseTokenRequest(assignment);
                var createdToken = await _licenseManagerService.AcquireLicenseTokenAsync(user.Token, request, assignment).ConfigureAwait(false);
                // Stored under user.Account, whose ID has just been checked to equal the owner's.
                account = await _accountRepository.AddOrUpdateLicenseTokenAsync(user.Account, createdToken).ConfigureAwait(false);

                // Single throws if the stored account lacks the assignment. The general catch
                // below then raises the failure event and rethrows.
                var updatedAssignment = account.LicenseAssignments.Single(la => la.LicenseAssignmentId == assignment.LicenseAssignmentId);
                var selectedAssignement = await SetSelectedLicenseAssignmentAsync(updatedAssignment);
                await RaiseAcquireLicenseCompleted(selectedAssignement, true);
                // Returns the selected assignment's token, falling back to the token just issued
                // when that is null.
                return selectedAssignement.LicenseToken ?? createdToken;
            }
            catch (DeviceLimitReachedException reached)
            {
                _logger.LogWarning(reached, "device limit reached");
                // If no callback is given, raise the DeviceLimitReached event instead
                if (onDeviceLimitReached != null)
                {
                    await onDeviceLimitReached(assignment);
                }
                else
                {
                    DeviceLimitReached?.Invoke(this, new DeviceLimitReachedEventArgs(assignment));
                }
                // Null tells the caller that the device limit was hit, as opposed to an exception.
                // AcquireLicenseCompleted is not raised on this path.
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to acquire license");
                await RaiseAcquireLicenseCompleted(assignment, false);
                throw;
            }
        }
        finally
        {
            // Covers every exit, including throws that happen while the gate was already given up.
            if (ownsAcquireSemaphore)
                _acquireSemaphore.Release();
        }
    }

    public CreateLicenseTokenRequest BuildCreateLicenseTokenRequest(LicenseAssignment assignment)
    {
        // The device identity in the request comes entirely from the machine ID provider; the
        // platform is the enum member's name.
        var deviceId = _machineIdProvider.GetMachineId();
        var platform = _app.Platform.ToString();
        var deviceName = _machineIdProvider.GetDeviceName();
        var ipAddress = "";

        return new CreateLicenseTokenRequest(
            assignment.LicenseAssignmentId,
            deviceName,
            deviceId,
            platform,
            ipAddress
        );
    }

    public async Task<bool> CurrentUserHasValidLicenseSelectedAsync()
    {
        // Force refresh because we need to make sure the selected license assignment token is the latest
        var user = await _accountManager.RefreshActiveUserAccount();
        // IsLocalLicenseValid removes the token from the repository when validation fails, so this
        // check can deactivate the selection locally.
        var isValid = await IsLocalLicenseValid(SelectedLicense);
        return isValid;
    }

    public async Task<LicenseToken?> GetValidLicenseToken(LicenseAssignment licenseAssignment, PollyRetryPolicyOptions? options = null, bool returnTokenEvenIfExpired = true, bool forceRefresh = false)
    {
        // A null assignment, a missing token or a blank access token all give null.
        if (string.IsNullOrWhiteSpace(licenseAssignment?.LicenseToken?.AccessToken))
        {
            _logger.LogWarning("Active license token not found for user account {0}", licenseAssignment?.UserAccountId);
            return null;
        }

        var licenseToken = licenseAssignment.LicenseToken;

        // A forced refresh asks the licence service even for a valid token; getting the cached
        // token back means the service refused.
        if (forceRefresh)
        {
            var refreshedLicenseToken = await GetTokenWithAutoRefreshWindow(licenseToken, licenseAssignment.UserAccountId, options);
            // Compared with == against the cached instance. A null result also comes back as null,
            // because null never equals the cached token.
            return refreshedLicenseToken == licenseToken ? null : refreshedLicenseToken;
        }

        // If we know the local token is expired or mid-way in the refresh window, schedule a background refresh
        if (!EvaluateIfRefreshNeedsTriggering(licenseAssignment))
        {
            // Outside the refresh window and not stale: the cached token is returned with no
            // network call.
            _logger.LogTrace("Current {0} token is still valid", licenseToken.TargetProduct);
            return licenseToken;
        }

        _logger.LogDebug("Local access token is expired or within the refresh window");
        // Started here but awaited only on the expired branch. On the other branch it runs on its
        // own, and its result reaches later callers only through what it stores in the repository.
        var refreshTokenTask = GetTokenWithAutoRefreshWindow(licenseToken, licenseAssignment.UserAccountId, options);

        // If the subscription has expired (and the token lacks the perpetual scope) or the license token we have on disk is actually expired, we cannot return it.
        // Note, not trusting the requested return value here since we want to also double check the expiration time (from the local clock)
        // The thing us is we DO need to force users offline after token expiration.
        if ((licenseAssignment.SubscriptionIsExpired && !licenseToken.HasScope(LicenseScope.Perpetual)) || TokenIsExpired(licenseToken))
        {
            // Reached when the subscription has expired and the token lacks Perpetual, or when
            // TokenIsExpired is true from the clock or the stale flag. Here the caller must wait
            // for the refresh.
            _logger.LogInformation("Local license token has expired, fetching updated license");

            var updatedLicenseToken = await refreshTokenTask;
            if (updatedLicenseToken == null)
            {
                // No replacement was issued, so the expired token is deleted and null is returned.
                _logger.LogWarning("Removing local expired license token and a new one was not issued");
                await _accountRepository.RemoveLicenseTokenAsync(licenseAssignment);
            }
            else if (updatedLicenseToken.CalculateIfExpired(_logger))
            {
                // The only (observed) time this can actually happen is when the local clock is wildly off and showing up as expired even though the returned license token is not expired
                var isTransient = updatedLicenseToken.AccessToken == licenseToken.AccessToken;
                // Same access token means the cached token came back unrefreshed; a different one
                // means the service issued a token that the local clock already sees as expired.
                if (isTransient)
                {
                    _logger.LogWarning("Could not refresh the expired license token, likely due to a transient network issue; keeping the cached token");
                }
                else
                {
                    _logger.LogWarning("Newly issued license token is already expired according to the local clock");
                }

                // By default the expired token is still returned. Only callers that pass false get
                // the exception, with IsTransient telling the two cases apart.
                if (!returnTokenEvenIfExpired)
                {
                    throw new AuthorizationTokenNotAvailableException(userNotLoggedIn: false, // the exception name is misleading...
                        "A valid license token could not be obtained because the expired token could not be refreshed.")
                    { IsTransient = isTransient };
                }
            }

            // May be null, an expired token, or a fresh one.
            return updatedLicenseToken;
        }
        else
        {
            _logger.LogTrace("Kicked off refresh task in the background since token is not yet expired");
            return licenseToken;
        }
    }

    public async Task<LicenseAssignment?> SetSelectedLicenseAssignmentAsync(LicenseAssignment licenseAssignment)
    {
        // The repository's returned instance replaces the argument and is what the caller gets
        // back.
        licenseAssignment = await _accountRepository.SetSelectedLicenseAssignmentAsync(licenseAssignment);
        await RaiseSelectedLicenseChanged(TargetProduct); // call explicitly here as there is 'no' events around the account repository
        return licenseAssignment;
    }

    public async Task<IReadOnlyList<LicenseAssignment>> GetLocalValidLicenseAssignments(UserAccount userAccount)
    {
        // Assignments with any status other than Valid, Trial or Perpetual are dropped.
        var licenseAssignments = await _accountRepository.GetTargetProductLicenseAssignmentsForUser(userAccount, TargetProduct);

        // Only return valid, trial, or perpetual
        return licenseAssignments.Where(static a => a.Status 
            is LicenseAssignmentStatus.Valid 
            or LicenseAssignmentStatus.Trial 
            or LicenseAssignmentStatus.Perpetual).ToList();
    }

    #endregion

    #region PRIVATE METHODS

    private async Task<bool> IsLocalLicenseValid(LicenseAssignment? assignment)
    {
        // Null assignment or null token gives false without touching the repository.
        if (assignment == null)
        {
            _logger.LogWarning("Of course the license is not valid! You didn't pass one!");
            return false;
        }
        if (assignment.LicenseToken == null)
        {
            _logger.LogWarning("No license token found for user {0} matching license assignemnt ID {1}", assignment.UserAccountId, assignment.LicenseAssignmentId);
            return false;
        }

        var isValid = await _accountManager.ValidateTokenLocallyAsync(assignment.LicenseToken, _logger);
        if (!isValid)
        {
            _logger.LogWarning("Deactivating license token because it did not validate correctly");
            // A token that fails local validation is deleted, so later calls see no token for this
            // assignment.
            await _accountRepository.RemoveLicenseTokenAsync(assignment);
            return false;
        }

        return true;
    }


    /// <summary>
    /// Evaluates if we should call <see cref="RefreshToken"/> or not in the background.
    /// </summary>
    /// <param name="licenseAssignment"></param>
    /// <returns>True if we should trigger refresh check - returns false if we should not</returns>
    private bool EvaluateIfRefreshNeedsTriggering(LicenseAssignment licenseAssignment)
    {
        // State is null when there is no token, in which case only the stale flag decides.
        var state = licenseAssignment.LicenseToken?.WithinRefreshWindow(_settings.TokenAutoRefreshWindowMaxInMinutes);
        if (state is LicenseTokenState.Expired or LicenseTokenState.SubscriptionExpired)
        {
            _logger.LogDebug("Token is expired or subscription expired, needs refresh");
            return true;
        }
        else if (state == LicenseTokenState.RefreshNeeded)
        {
            // Inside the refresh window, a refresh is triggered only when no refresh currently
            // holds _semaphore. The count is a snapshot, but GetTokenWithAutoRefreshWindow waits
            // on the gate anyway.
            return _semaphore.CurrentCount == 1;
        }

        // Outside the window, a refresh is still triggered when the token was marked stale.
        return Volatile.Read(ref _tokenIsStale) == 1;
    }

    private async Task<LicenseToken?> GetTokenWithAutoRefreshWindow(LicenseToken licenseToken, string userAccountId, PollyRetryPolicyOptions? options = null)
    {
        // Concurrent callers queue here. A later caller usually finds the token stored by the
        // earlier refresh and returns it at the shortcut below.
        await _semaphore.WaitAsync();

        try
        {
            var userAccount = await _accountManager.GetUserAccountByUserAccountIdAsync(userAccountId);
            var liceseAssignment = userAccount.LicenseAssignments?.SingleOrDefault(la => la.LicenseAssignmentId == licenseToken.LicenseAssignmentId);

            // A missing assignment or access token is treated as revoked and gives null.
            if (string.IsNullOrEmpty(liceseAssignment?.LicenseToken?.AccessToken))
            {
                _logger.LogWarning("License access token appears to have been revoked");
                return null;
            }

            // The stored token differs from the caller's and is not expired, so another refresh
            // already replaced it. While the stale flag is set, TokenIsExpired is true and this
            // shortcut is skipped.
            if (liceseAssignment.LicenseToken.AccessToken != licenseToken.AccessToken && !TokenIsExpired(liceseAssignment.LicenseToken))
            {
                _logger.LogWarning("returning updated license token after old token was after cutoff");
                return liceseAssignment.LicenseToken;
            }

            // For resilience, we are going to refresh the token using the one stored locally
            // notice that if we can't refresh because there's no internet, we will use the local one anyway.
            var updatedLicenseToken = await RefreshToken(userAccount, licenseToken, liceseAssignment, options);
            return updatedLicenseToken;
        }
        catch (Exception ex) when (ex.IsNetworkException())
        {
            _logger.LogWarning("Internet connection not available to refresh license token");
            // A network exception caught here returns the caller's own instance, which
            // GetValidLicenseToken reads as "not refreshed".
            return licenseToken;
        }
        finally
        {
            // Released in finally. A gate left held would make every RefreshNeeded check return
            // false.
            _semaphore.Release();
        }
    }

    private async Task<LicenseToken?> RefreshToken(UserAccount userAccount, LicenseToken localLicenseToken, LicenseAssignment? licenseAssignment, PollyRetryPolicyOptions? options = null)
    {
        _logger.LogTrace("refreshing the license token");

        try
        {
            _logger.LogTrace("getting new license with new token");
            var refreshedLicenseToken = await _licenseManagerService.RefreshLicenseTokenAsync(userAccount, localLicenseToken, options);
            // The service handing back the same instance means no new token was issued, which
            // gives null.
            if (refreshedLicenseToken == localLicenseToken)
            {
                _logger.LogWarning("Couldn't fetch updated license token, device might be disabled or license has expired");
                return null;
            }

            _logger.LogTrace("refreshed license token - updating database");
            // The new token is stored before TokenRefreshSucceeded is raised, so listeners read
            // the updated repository.
            await _accountRepository.AddOrUpdateLicenseTokenAsync(userAccount, refreshedLicenseToken);
            await RaiseTokenRefreshSucceeded(refreshedLicenseToken);
            _logger.LogInformation("Completed refreshing license token");
            return refreshedLicenseToken;
        }
        catch (Exception ex) when (ex.IsNetworkException())
        {
            _logger.LogWarning("Internet connection not available to refresh license token");
            return null;
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning(ex, "issue validating local license file");
            await RaiseTokenRefreshFailed("Issue validating local license; device might have been deactivated", ex);
            // Raises TokenRefreshFailed and returns the local token unchanged, so callers see it
            // as not refreshed. Other exception types propagate.
            return localLicenseToken;
        }

    }
    #endregion

    private bool TokenIsExpired(LicenseToken token)
    {
        // The stale flag overrides the clock, so a stale token counts as expired even when its
        // expiry time is still ahead.
        if (Volatile.Read(ref _tokenIsStale) == 1)
        {
            _logger.LogDebug("Token is stale.");
            return true;
        }
        return token.CalculateIfExpired(_logger);
    }

    private async Task RaiseSelectedLicenseChanged(DorneBex.WebApi.Shared.Models.Enums.TargetProduct targetProduct)
    {
        // Does nothing without subscribers; otherwise the handlers are awaited through
        // InvokeAsync.
        if (SelectedLicenseChanged != null)
        {
            await SelectedLicenseChanged.InvokeAsync(this, new SelectedLicenseChangedEventArgs(targetProduct));
        }
    }

    /// <summary>
    /// Public, unlike the other raise helpers, so code outside this class can announce assignment
    /// changes.
    /// </summary>
    public async Task RaiseLicenseAssignmentsUpdated()
    {
        if (LicenseAssignmentsUpdated != null)
        {
            await LicenseAssignmentsUpdated.InvokeAsync(this, new AsyncEventArgs());
        }
    }

    private async Task RaiseAcquireLicenseCompleted(LicenseAssignment? licenseAssignment, bool succeeded)
    {
        if (AcquireLicenseCompleted != null)
        {
            // The assignment may be null, and succeeded is false on every failure path of
            // AcquireAndActivateLicense.
            await AcquireLicenseCompleted.InvokeAsync(this, new AcquireLicenseEventArgs(licenseAssignment, succeeded));
        }
    }

    private async Task RaiseTokenRefreshFailed(string message, InvalidOperationException ex)
    {
        if (TokenRefreshFailed != null)
        {
            // The message and exception come from RefreshToken's InvalidOperationException
            // handler.
            await TokenRefreshFailed.InvokeAsync(this, new TokenRefreshFailedEventArgs(message, ex));
        }
    }
    public void Dispose()
    {
        // After disposal, a call that waits on or releases either gate throws
        // ObjectDisposedException.
        _semaphore.Dispose();
        _acquireSemaphore.Dispose();
    }
}
