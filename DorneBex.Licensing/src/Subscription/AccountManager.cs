/*
 * Manages the user accounts behind licensing. It signs users in interactively, pulls license
 * assignments for the primary and secondary products into the account repository, logs users out
 * remotely and locally, and checks license tokens against cached or refreshed public keys. The
 * constructor builds one LicenseAssignmentManager per product, passing itself in. It subscribes to
 * their events and to the repository's events so that each one re-reads the active account.
 * ActiveAccount is assigned only in RefreshActiveUserAccount, which raises ActiveAccountChanged
 * when the account id differs. A shared timestamp of the last full fetch lets a sign-in skip its
 * own fetch when another one completed while it waited.
 */
using System.Net;
using System.Net.Http;
using DorneBex.Core;
using DorneBex.Licensing.Exceptions;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.WebApi.Shared.Models.Dtos;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.WebApi.Shared.Models.Requests;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using DorneBex.Licensing.Subscription.EventArgs;

namespace DorneBex.Licensing.Subscription;

public partial class AccountManager : IAccountManager
{
	private readonly Interfaces.IAccountRepository _accountRepository;
	private readonly IAuthenticationService _authenticationService;
	private readonly ILogger _logger;
	private readonly IMachineIdProvider _machineIdProvider;
	private readonly ILicensingSettings _settings;
	private readonly ILicenseManagerService _licenseManagerService;
	private readonly INotificationService _notificationService;
	/// <summary>
	/// Null until the first full fetch or MarkLicenseAssignmentsAsFresh call. AuthenticateUserAsync
	/// compares it before and after the interactive sign-in to detect a fetch that completed in
	/// between.
	/// </summary>
	private DateTime? _lastFetchTimestamp;

	public AccountManager(IAuthenticationService authenticationService, ILicenseManagerService licenseManagerService, Interfaces.IAccountRepository accountRepository, ILogger<AccountManager> logger, IMachineIdProvider machineIdProvider, IApplicationPlatformProvider app, INotificationService notificationService, ILicensingSettings settings)
	{
		_authenticationService = authenticationService.ThrowIfNull(nameof(authenticationService));
		_licenseManagerService = licenseManagerService.ThrowIfNull(nameof(licenseManagerService));
		_accountRepository = accountRepository.ThrowIfNull(nameof(accountRepository));
		_logger = logger.ThrowIfNull(nameof(logger));
		_machineIdProvider = machineIdProvider.ThrowIfNull(nameof(machineIdProvider));
		_settings = settings.ThrowIfNull(nameof(settings));

		var managers = new Dictionary<TargetProduct, ILicenseAssignmentManager>();
		// Appending the primary and reversing puts it first. For example, secondaries [A, B] and
		// primary P give the creation order P, B, A.
		foreach (var product in _settings.SecondaryProducts.Append(_settings.PrimaryProduct).Reverse())
		{
			// Each manager gets this instance and its own product, so managers can call back into
			// the account manager for their product.
			managers[product] = new LicenseAssignmentManager(authenticationService, licenseManagerService, accountRepository, logger, machineIdProvider, app, settings, this, product);
			// Both subscriptions route to RefreshActiveUserAccount, so a selection change or token
			// refresh in any product's manager re-reads the active account.
			managers[product].SelectedLicenseChanged += LicenseManager_OnSelectedLicenseChanged;
			managers[product].TokenRefreshSucceeded += LicenseManager_OnTokenRefreshSucceeded;
		}
		LicenseAssignmentManagers = managers;

		// Repository changes to the active account and requests for new signing keys are handled
		// here; Dispose removes these two subscriptions.
		_accountRepository.ActiveAccountChanged += AccountRepository_OnActiveAccountChanged;
		_accountRepository.TriggerJwkPublickKeysRefresh += AccountRepository_TriggerJwkPublickKeysRefresh;
		_notificationService = notificationService;
	}

	public UserAccount? ActiveAccount { get; private set; }
	public event EventHandler<AsyncEventArgs>? ActiveAccountChanged;
	public event EventHandler<AsyncEventArgs>? AuthenticationSucceeded;
	public event EventHandler<DeviceOfflineDetectedEventArgs>? DeviceOfflineDetected;

	/// <summary>
	/// Asks the license service whether the device is online. DeviceOfflineDetected is raised only
	/// when the device is offline and a message was supplied, so callers that pass null check
	/// silently.
	/// </summary>
	public async Task<bool> IsOnline(string? deviceOfflineMessage = null)
	{
		var result = await _licenseManagerService.IsOnline();
		if (!result && deviceOfflineMessage != null)
		{
			await RaiseDeviceOfflineDetected(deviceOfflineMessage);
		}
		return result;
	}

	/// <inheritdoc />
	public IReadOnlyDictionary<TargetProduct, ILicenseAssignmentManager> LicenseAssignmentManagers { get; }

	/// <inheritdoc />
	public ILicenseAssignmentManager PrimaryLicenseManager => LicenseAssignmentManagers[_settings.PrimaryProduct];

	/// <inheritdoc />
	public async Task<bool> AuthenticateUserAsync()
	{
		// Returns false without raising an exception when offline; the offline event carries the
		// "cannot add offline" message.
		if (!await IsOnline(Properties.Resources.Account_CannotAddOffline)) return false;

		UserAccount? userWithAccessToken = null;
		try
		{
			var sourceTokenCacheTimestamp = _lastFetchTimestamp;
			var (account, azureToken) = await _authenticationService.AuthenticateInteractiveAsync();
			userWithAccessToken = account;

			// Both values start equal, including when both are null. If a
			// FetchAndMergeAllLicenseAssignmentsAsync or MarkLicenseAssignmentsAsFresh call moved
			// the timestamp during the interactive sign-in, those assignments are already current
			// and this fetch is skipped.
			if (sourceTokenCacheTimestamp == _lastFetchTimestamp)
			{
				// Prepend puts the primary product first, e.g. [P, A, B], and the same array both
				// filters the request and tells the repository which products to replace.
				var products = _settings.SecondaryProducts.Prepend(_settings.PrimaryProduct).ToArray();
				_logger.LogDebug("AuthenticateUserAsync: fetching license assignments for {0}", string.Join(", ", products));
				// Fetch assignments for ALL products upfront.
				var licenseAssignments = await _licenseManagerService.FetchLicenseAssignmentsAsync(azureToken, products);
				await _accountRepository.AddOrUpdateLicenseAssignmentsPerTargetProductAsync(account, licenseAssignments, products);
			}

			// Update cache buffer after write-back so concurrent background fetchers in
			// each LicenseAssignmentManager don't see the stale-cache window.
			MarkLicenseAssignmentsAsFresh();

			// Re-reads the active account from the repository after the write-back, which raises
			// ActiveAccountChanged when the signed-in account differs from the previous one.
			await RefreshActiveUserAccount();

			await RaiseAuthenticationSucceeded();

			// Only the primary product's manager raises its assignments-updated event here.
			await PrimaryLicenseManager.RaiseLicenseAssignmentsUpdated();
			return true;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to authenticate user");
			// Only a sign-in that produced an account with an id is logged out; failures before
			// AuthenticateInteractiveAsync returned have nothing to undo. The exception is
			// rethrown either way.
			if (userWithAccessToken?.UserAccountId != null)
			{
				await _authenticationService.LogoutUserAsync(userWithAccessToken); // Do not include authenticated user access token, its in cache.
			}
			throw;
		}
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<SubscriptionInformation>> GetSubscriptionsForUser(UserAccount userAccount, TargetProduct? targetProduct = null)
	{
		// Combines two sources into a single list:
		//   1. Every locally-stored, still-valid license assignment (cached tokens, licenses available offline).
		//   2. A best-effort refresh of the list from the API, when the device is online — covers licenses the
		//      user owns but has not yet cached locally.
		var licenses = new List<SubscriptionInformation>();

		// Every failure is swallowed and logged, so the method returns whatever was collected so
		// far. If the remote step fails, the local entries already added are still returned.
		try
		{
			// Local subscriptions — works offline, no network required.
			var localManager   = LicenseAssignmentManagers[targetProduct ?? _settings.PrimaryProduct];
			// The product falls back to the primary one when none is given; a product missing from
			// the dictionary throws and ends up in the last catch.
			var localLicenses  = await localManager.GetLocalValidLicenseAssignments(userAccount);
			var localByIdMap = localLicenses
				.OrderByDescending(x => x.IsSelected)  // Favour the actively selected assignment if multiple cache entries exist.
				.ThenByDescending(x => x.HasLicenseToken)
				.Select(x => new SubscriptionInformation(x.SubscriptionId, x.PlanName, x.OwnerEmail, x.OwnerDisplayName, x.OrganizationName, x.ExpirationDate))
				.ToDictionary(k => k.SubscriptionId);

			// Local entries come first in the result, ordered by selection and then by whether a
			// license token is held.
			licenses.AddRange(localByIdMap.Values);

			// Optional remote refresh — merges any additional subscriptions the user holds that
			// are not yet cached locally. Errors are non-fatal since local results already exist.
			var authenticatedUser = await _authenticationService.GetTokenSilentAsync(userAccount);
			var remoteSubscriptions = await _licenseManagerService.FetchSubscriptionsByUserAccountAsync(authenticatedUser.Token);
			foreach (var remote in remoteSubscriptions)
			{
				// Remote subscriptions whose id already has a local entry are dropped, so the
				// local copy wins.
				if (!localByIdMap.ContainsKey(remote.SubscriptionId))
					licenses.Add(remote);
			}
		}
		catch (MsalClientException exception) when (exception.ErrorCode?.Contains("cancel") ?? false)
		{
			_logger.LogWarning("User cancelled authentication");
		}
		catch (Exception exception) when (exception.IsNetworkException())
		{
			_logger.LogWarning(exception, "GetSubscriptionsForUser failed, returning local valid license assignments as subscriptions");
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Unexpected error getting subscriptions for user");
		}

		return licenses;
	}

	/// <inheritdoc />
	/// <remarks>
	/// Forces a full device-side cache refresh — every license assignment on the server for this
	/// user is fetched and merged into the local cache.
	/// </remarks>
	public async Task<IReadOnlyList<LicenseAssignment>> FetchAndMergeAllLicenseAssignmentsAsync(UserAccount userAccount, TargetProduct? filterProduct = null)
	{
		// Offline, the assignments already stored on the account are returned unchanged except for
		// the product filter, and the offline event is raised.
		if (!await IsOnline(Properties.Resources.License_CannotRefreshListOffline))
		{
			return FilterAssignments(userAccount.LicenseAssignments, filterProduct);
		}

		var authenticatedUser = await _authenticationService.GetTokenSilentAsync(userAccount, true);
		var products = _settings.SecondaryProducts.Prepend(_settings.PrimaryProduct).ToArray();
		_logger.LogDebug("Fetching license assignments for all products: {0}", string.Join(", ", products));

		var licenseAssignments = await _licenseManagerService.FetchLicenseAssignmentsAsync(authenticatedUser.Token, products);
		// The repository returns the updated account, and its assignments, not the service
		// response, are what gets filtered and returned.
		var account = await _accountRepository.AddOrUpdateLicenseAssignmentsPerTargetProductAsync(userAccount, licenseAssignments, products);
		// Set only after the write-back succeeds, so an exception during fetch or merge leaves the
		// previous timestamp in place.
		_lastFetchTimestamp = DateTime.UtcNow;
		return FilterAssignments(account.LicenseAssignments, filterProduct);
	}

	/// <summary>
	/// Marks all locally cached license assignments as fresh for the cache buffer period.
	/// Used after a successful sign-in (which already wrote fresh assignments back to cache).
	/// </summary>
	internal void MarkLicenseAssignmentsAsFresh()
	{
		_lastFetchTimestamp = DateTime.UtcNow;
	}

	private static IReadOnlyList<LicenseAssignment> FilterAssignments(IReadOnlyList<LicenseAssignment> assignments, TargetProduct? filterProduct)
	{
		// With no filter the same list instance is returned; otherwise a new list holds only the
		// matching product's assignments.
		return filterProduct is null ? assignments : assignments.Where(a => a.TargetProduct == filterProduct.Value).ToList();
	}

	/// <inheritdoc />
	public async Task<UserAccount?> RefreshActiveUserAccount()
	{
		var previousAccount = ActiveAccount;
		ActiveAccount = await _accountRepository.GetActiveUserAccountAsync();
		// Compares ids, not instances. A switch from null to an account, or the reverse, raises
		// the event. Re-reading the same account replaces ActiveAccount without raising it.
		if (previousAccount?.UserAccountId != ActiveAccount?.UserAccountId)
		{
			_logger.LogDebug("Active user account updated");
			await RaiseActiveAccountChanged();
		}
		return ActiveAccount;
	}

	private async Task RaiseActiveAccountChanged()
	{
		_logger.LogInformation("Active account changed to '{0}'", ActiveAccount?.Email);
		if (ActiveAccountChanged != null) await ActiveAccountChanged.InvokeAsync(this, new AsyncEventArgs());
	}

	private async void AccountRepository_TriggerJwkPublickKeysRefresh(object? sender, AsyncEventArgs e)
	{
		// Runs the key refresh through the event args' HandleAsync so the repository's raiser is
		// given the work; the handler itself is async void.
		await e.HandleAsync(async () => await UpdateJwksIfOnline());
	}

	/// <inheritdoc />
	public async Task<UserAccount?> GetUserAccountByUserAccountIdAsync(string userAccountId)
	{
		return await _accountRepository.GetUserAccountByUserAccountIdAsync(userAccountId);
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<UserAccount>> GetUserAccountsAsync()
	{
		return (await _accountRepository.GetUserAccountsAsync()).ToList();
	}

	/// <inheritdoc />
	public async Task<LogoutLevel> LogoutActiveUserAsync()
	{
		try
		{
			// Re-reads the repository first so logout targets the account currently stored as
			// active; with none, nothing is logged out and Failed is returned.
			var account = await RefreshActiveUserAccount();
			if (account == null) return LogoutLevel.Failed;

			return await LogoutUserAsync(account);
		}
		finally
		{
			// Runs even when logout throws, so ActiveAccount and its change event follow the
			// repository after the account was removed.
			await RefreshActiveUserAccount();
		}
	}

	/// <inheritdoc />
	public async Task MarkActiveUserAccountDeletedAsync()
	{
		// Offline or without an active account, the method returns quietly and nothing is deleted.
		if (!await IsOnline(Properties.Resources.Account_CannotDeleteOffline)) return;

		if (ActiveAccount == null)
		{
			_logger.LogWarning("No active user account to delete");
			return;
		}

		try
		{
			// Interactive sign-in supplies the token used for the remote deletion request and the
			// name and email shown in the confirmation.
			var (account, azureToken) = await _authenticationService.AuthenticateInteractiveAsync(ActiveAccount);

			await _notificationService.ShowWarningAlert(
				Properties.Resources.AccountDeletion_ConfirmCaption,
				string.Format(Properties.Resources.AccountDeletion_ConfirmMessage, account.FullName, account.Email),
				Properties.Resources.AccountDeletion_DeleteButton,
				Properties.Resources.Cancel,
				async () =>
				{
					// This callback is the action passed to the warning alert. It marks the
					// account deleted on the server, removes it locally, then shows a toast; the
					// progress indicator is hidden in finally even if a step throws.
					var progress = await _notificationService.ShowProgress(Properties.Resources.AccountDeletion_Processing);
					try
					{
						await _licenseManagerService.MarkActiveUserAccountDeleted(azureToken);
						await _accountRepository.RemoveUserAccountAsync(account);
						await _notificationService.ShowSuccessToast(string.Format(Properties.Resources.AccountDeletion_MarkedForDeletion, account.FullName, account.Email));
					}
					finally
					{
						await progress.Hide();
					}
				});
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to mark active user account as deleted");
			throw;
		}
	}

	/// <inheritdoc />
	public async Task<LogoutLevel> LogoutUserAsync(UserAccount userAccount)
	{
		// Stays Failed only when an exception outside the filtered types escapes; in that case
		// local logout is skipped as well.
		var logoutLevel = LogoutLevel.Failed;
		// Try getting silent user token, returns last token or refreshes if expired
		try
		{
			var authenticatedUser = await _authenticationService.GetTokenSilentAsync(userAccount, false);
			// The deactivation request carries this machine's id.
			var deactivateRequest = new DeactivateLicenseRequest(_machineIdProvider.GetMachineId());
			await _licenseManagerService.DeactivateUserLicenseTokensAsync(authenticatedUser.Token, deactivateRequest);
			logoutLevel = LogoutLevel.RemoteAndLocal;
		}
		catch (Exception ex) when (ex is AccountTokenNotAvailableException or HttpRequestException or WebException)
		{
			_logger.LogWarning(ex, "Failed to log out of account remotely");
			logoutLevel = LogoutLevel.LocalOnly;
		}

		// Logout locally
		await _authenticationService.LogoutUserAsync(userAccount);
		await _accountRepository.RemoveUserAccountAsync(userAccount);
		return logoutLevel;
	}

	private async Task RaiseAuthenticationSucceeded()
	{
		if (AuthenticationSucceeded != null) await AuthenticationSucceeded.InvokeAsync(this, new AsyncEventArgs());
	}

	/// <inheritdoc />
	public async Task SetActiveUserAccountAsync(UserAccount userAccount)
	{
		// Only writes to the repository; ActiveAccount is updated afterwards through the
		// repository's ActiveAccountChanged subscription.
		await _accountRepository.SetActiveAccountAsync(userAccount);
	}

	/// <inheritdoc />
	public async Task<bool> UserAccountExistsAsync()
	{
		// Refreshes before answering, so the result reflects the repository rather than a cached
		// ActiveAccount.
		var account = await RefreshActiveUserAccount();
		return account != null;
	}

	/// <inheritdoc />
	public void Dispose()
	{
		PrimaryLicenseManager.SelectedLicenseChanged -= AccountRepository_OnActiveAccountChanged;
		_accountRepository.ActiveAccountChanged -= AccountRepository_OnActiveAccountChanged;
		_accountRepository.TriggerJwkPublickKeysRefresh -= AccountRepository_TriggerJwkPublickKeysRefresh;

		// Each manager is detached from the token-refresh handler and disposed; this class owns
		// them since it created them.
		foreach (var manager in LicenseAssignmentManagers.Values)
		{
			manager.TokenRefreshSucceeded -= LicenseManager_OnTokenRefreshSucceeded;
			manager.Dispose();
		}
	}

	private void LicenseManager_OnSelectedLicenseChanged(object? sender, AsyncEventArgs e)
	{
		RefreshActiveUserAccount(e);
	}

	private void LicenseManager_OnTokenRefreshSucceeded(object? sender, AsyncEventArgs e)
	{
		RefreshActiveUserAccount(e);
	}

	private void AccountRepository_OnActiveAccountChanged(object? sender, AsyncEventArgs e)
	{
		RefreshActiveUserAccount(e);
	}

	private void RefreshActiveUserAccount(AsyncEventArgs e)
	{
		// The async refresh is handed to e.HandleAsync and not awaited here, because the event
		// handlers that call this are synchronous.
		e.HandleAsync(async () => await RefreshActiveUserAccount());
	}

	internal async Task RaiseDeviceOfflineDetected(string message)
	{
		if (DeviceOfflineDetected != null)
			await DeviceOfflineDetected.InvokeAsync(this, new DeviceOfflineDetectedEventArgs(message));
	}

	public async Task<bool> ValidateTokenLocallyAsync(LicenseToken token, ILogger callerLogger)
	{
		// Cached or file-stored keys are tried first; a network refresh is attempted only when
		// they fail to validate the token.
		var publicKeys = await _accountRepository.GetPublicKeysFromCacheOrFileAsync().ConfigureAwait(false);
		if (token.IsValidLocallyAsync(publicKeys, callerLogger)) return true;

		callerLogger.LogDebug("Cached JWKS did not validate token; attempting JWKS refresh");
		var freshKeys = await UpdateJwksIfOnline().ConfigureAwait(false);
		// A null result means no refreshed keys were obtained, and the token is then reported
		// invalid without a second check.
		if (freshKeys != null && token.IsValidLocallyAsync(freshKeys, callerLogger))
		{
			callerLogger.LogInformation("Token validated against refreshed JWKS; cached keys were stale");
			return true;
		}

		callerLogger.LogDebug(freshKeys == null
			? "JWKS refresh returned no keys (device offline or fetch failed)"
			: "Token signature did not match refreshed JWKS either; token is genuinely invalid");
		return false;
	}

	/// <inheritdoc />
	public async Task<bool> ActiveUserHasAccessTo(LicenseScope scope)
	{
		// Access checks always consult the primary product's manager, never a secondary one.
		return await PrimaryLicenseManager.ActiveUserHasAccessTo(scope);
	}

	/// <inheritdoc />
	public async Task<bool> CurrentUserHasValidLicenseSelectedAsync()
	{
		return await PrimaryLicenseManager.CurrentUserHasValidLicenseSelectedAsync();
	}
}
