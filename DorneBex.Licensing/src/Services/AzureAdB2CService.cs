using System.IdentityModel.Tokens.Jwt;
using DorneBex.Licensing.Exceptions;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;

namespace DorneBex.Licensing.Services;

/// <summary>
/// Wraps the identity client to sign users in and out and keeps the account repository in step with
/// each id token received.
/// </summary>
public class AzureAdB2CService : IAuthenticationService
{
    private readonly IAuthenticationClientApplication _authenticationClient;
    private readonly ILicensingSettings _appSettings;
    private readonly ILogger _logger;
    private readonly IAccountRepository _accountRepository;

    // Serialize interactive authentication requests. MSAL throws "interactive_auth_already_in_progress"
    // if another interactive flow runs without waiting. We keep a reference to the in-flight task so we
    // can wait for it to finish before starting a new one rather than dropping the request.
    private Task<AuthenticatedUser>? _inFlightInteractiveAuth;
    /// <summary>
    /// Account id of the in-flight interactive sign-in, or null when it was started without an
    /// account; used to decide whether a new request may join it.
    /// </summary>
    private string? _inFlightInteractiveAccountKey;
    /// <summary>
    /// Guards the in-flight task and its key together so the check and replacement happen as one
    /// step.
    /// </summary>
    private readonly object _interactiveAuthLock = new();

    // the AzureAdB2CService wraps the configured AzureAdB2C authenticationClient's methods
    public AzureAdB2CService(IAuthenticationClientApplication authenticationClient,
                             ILicensingSettings appSettings,
                             IAccountRepository accountRepository,
                             ILogger<AzureAdB2CService> logger)
    {
        _authenticationClient = authenticationClient.ThrowIfNull(nameof(authenticationClient));
        _appSettings = appSettings.ThrowIfNull(nameof(appSettings));
        _logger = logger.ThrowIfNull(nameof(logger));
        _accountRepository = accountRepository.ThrowIfNull(nameof(accountRepository));
    }

    /// <summary>
    /// Signs the user in interactively
    /// </summary>
    /// <param name="userAccount">The account to sign in. If not specified, the user will be prompted to select an account</param>
    /// <returns>The authenticated user account and b2c tokens</returns>
    /// <exception cref="PlatformNotSupportedException">Thrown if the platform is not supported.</exception>
    /// <exception cref="AccountTokenNotAvailableException">Thrown if no authenticated user is found in the token cache</exception>
    /// <exception cref="JsonException">Thrown if an error occurs during serialization or deserialization.</exception>
    /// <exception cref="Exception">Thrown if an unexpected exception occurs.</exception>
    public Task<AuthenticatedUser> AuthenticateInteractiveAsync(UserAccount? userAccount = null)
    {
        var accountKey = userAccount?.UserAccountId;

        lock (_interactiveAuthLock)
        {
            // There's already an interactive sign-in for the same account in-flight. Join it rather than
            // starting a second flow, so callers share the one authentication result.
            if (_inFlightInteractiveAuth is { IsCompleted: false } && string.Equals(_inFlightInteractiveAccountKey, accountKey, StringComparison.Ordinal))
            {
                _logger.LogInformation("Interactive authentication already in progress for the same account; joining the existing sign-in request");
                return _inFlightInteractiveAuth;
            }

            // Queue after any in-flight flow for a different account.
            var previous = _inFlightInteractiveAuth is { IsCompleted: false } ? _inFlightInteractiveAuth : null;

            // Assigned under the lock before any await runs, so a concurrent caller sees this task
            // and either joins or queues behind it.
            _inFlightInteractiveAuth = RunInteractiveAuthenticationAsync(userAccount, previous);
            _inFlightInteractiveAccountKey = accountKey;
            return _inFlightInteractiveAuth;
        }
    }

    private async Task<AuthenticatedUser> RunInteractiveAuthenticationAsync(UserAccount? userAccount, Task<AuthenticatedUser>? previous)
    {
        // A failure of the earlier flow is swallowed so it cannot stop this one; that flow's own
        // callers still see its exception.
        if (previous != null)
        {
            // Wait for a different in-flight sign-in to finish first; we don't want to cancel it.
            try { await previous.ConfigureAwait(false); }
            catch { /* the previous attempt reported its own failure */ }
        }

        // The email is passed as a hint only; the id token decides which account is stored.
        var authenticationResult = await _authenticationClient.AcquireTokenInteractive(_appSettings.AzureAdB2CScopes, userAccount?.Email);

        // Add or update the user account in the repository
        var updatedAccount = await AddOrUpdateUserAccountFromToken(authenticationResult.IdToken);

        // Make sure the user account is set as the active account
        var activeUserAccount = await _accountRepository.SetActiveAccountAsync(updatedAccount);

        return new AuthenticatedUser(activeUserAccount, new AzureAdToken(authenticationResult.IdToken, authenticationResult.AccessToken));
    }

    /// <summary>
    /// This method is used to get the b2c token silently from the authenticationClient
    /// </summary>
    /// <param name="userAccount">The account to get the token for</param>
    /// <param name="showSignInFlowWhenUiRequired">Whether to sign in interactively when the token can't be acquired silently</param>
    /// <returns>A new access token and new updated useraccount</returns>
    /// <exception cref="PlatformNotSupportedException">Thrown if the platform is not supported.</exception>
    /// <exception cref="AccountTokenNotAvailableException">Thrown if no authenticated user is found in the token cache</exception>
    /// <exception cref="JsonException">Thrown if an error occurs during serialization or deserialization.</exception>
    /// <exception cref="Exception">Thrown if an unexpected exception occurs.</exception>
    public async Task<AuthenticatedUser> GetTokenSilentAsync(UserAccount userAccount, bool showSignInFlowWhenUiRequired = false)
    {
        var accounts = await _authenticationClient.GetAccountsAsync();
        // The object id stored by the identity client is the user id followed by "-" and the
        // lower-cased user flow, e.g. "abc" and "B2C_1_SignIn" give "abc-b2c_1_signin".
        var msalAccount = accounts.FirstOrDefault(a => a.HomeAccountId.ObjectId == userAccount.UserAccountId + "-" + _appSettings.AzureAdB2CUserFlow.ToLower());

        if (msalAccount == null)
        {
            if (showSignInFlowWhenUiRequired)
                return await AuthenticateInteractiveAsync(userAccount);

            throw new AccountTokenNotAvailableException("Account was not found");
        }

        try
        {
            var authenticationResult = await _authenticationClient.AcquireTokenSilent(_appSettings.AzureAdB2CScopes, msalAccount);

            // Add or update the user account in the repository
            var updatedAccount = await AddOrUpdateUserAccountFromToken(authenticationResult.IdToken);

            // The active account is only reset when the token resolved to a different user than
            // the one asked for.
            if (updatedAccount.UserAccountId != userAccount.UserAccountId)
            {
                // Make sure the user account is set as the active account
                updatedAccount = await _accountRepository.SetActiveAccountAsync(updatedAccount);
            }

            return new AuthenticatedUser(updatedAccount, new AzureAdToken(authenticationResult.IdToken, authenticationResult.AccessToken));
        }
        catch (MsalUiRequiredException e)
        {
            // Only a UI-required failure can fall back to interactive sign-in; other exceptions
            // propagate as they are.
            if (showSignInFlowWhenUiRequired)
                return await AuthenticateInteractiveAsync(userAccount);

            _logger.LogWarning(e, "Failed to acquire b2c token");
            throw new AccountTokenNotAvailableException("Failed to authenticate account. Please re-login and try again", e);
        }
    }

    /// <summary>
    /// Logs out a user account in the given tenant
    /// </summary>
    /// <param name="userAccount">
    /// The user account to log out.
    /// </param>
    public async Task LogoutUserAsync(UserAccount userAccount)
    {
        // The account is found as in GetTokenSilentAsync, by object id with the user flow; the
        // identifier that GetAccountAsync takes also holds the tenant id.
        var accounts = await _authenticationClient.GetAccountsAsync();
        var account = accounts.FirstOrDefault(a => a.HomeAccountId.ObjectId == userAccount.UserAccountId + "-" + _appSettings.AzureAdB2CUserFlow.ToLower());
        if (account == null)
        {
            return;
        }

        await _authenticationClient.RemoveAsync(account);
    }

    /// <summary>
    /// Logs out all user accounts in the given tenant
    /// </summary>
    public async Task LogoutAllUsersAsync()
    {
        IEnumerable<IAccount> accounts = await _authenticationClient.GetAccountsAsync();
        // The list is fetched again after each removal rather than iterating one snapshot; if a
        // removal leaves the account listed, this never ends.
        while (accounts.Any())
        {
            await _authenticationClient.RemoveAsync(accounts.Last());
            accounts = await _authenticationClient.GetAccountsAsync();
        }
    }

    /// <summary>
    /// Utility method to create or update a DorneBex.Licensing.Model.UserAccount from a user's idToken
    /// </summary>
    /// <param name="idToken">The id token of the signed in user</param>
    /// <returns>The added or updated user account</returns>
    private async Task<UserAccount> AddOrUpdateUserAccountFromToken(string idToken)
    {
        var handler = new JwtSecurityTokenHandler();
        var jwtToken = handler.ReadJwtToken(idToken);

        // First throws if any of these claims is missing, so a token without a name or email
        // cannot create an account.
        var b2cUserId = jwtToken.Claims.First(c => c.Type == "sub").Value;
        var firstName = jwtToken.Claims.First(c => c.Type == "given_name").Value;
        var lastName = jwtToken.Claims.First(c => c.Type == "family_name").Value;
        var emails = jwtToken.Claims.First(c => c.Type == "emails").Value.Split(',');

        // Create the new user model
        var userAccount = await _accountRepository.AddOrUpdateUserAccount(b2cUserId, firstName, lastName, emails);

        return userAccount;
    }
}
