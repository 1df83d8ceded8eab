using DorneBex.Licensing.Exceptions;
using DorneBex.Licensing.Ioc;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.WebApi.Shared.Models;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;

namespace DorneBex.Licensing.Services;

/// <summary>
/// Supplies access tokens for one target product, preferring a licence-bound token and falling back
/// to an unlicensed one.
/// </summary>
public class AuthorizationTokenProvider : IAuthorizationTokenProvider
{
    private readonly IAccountManager _accountManager;
    private readonly IAuthenticationService _authenticationService;
    private readonly ILicenseManagerService _licenseManagerService;
    private readonly ILogger _logger;

    /// <summary>
    /// Cache of the most recent unlicensed token, reused while it is unexpired and its "sub" claim
    /// matches the active user.
    /// </summary>
    private LicenseToken? _lastUnlicenseToken;

    public TargetProduct TargetProduct { get; }

    public AuthorizationTokenProvider(
        IAccountManager accountManager,
        IAuthenticationService authenticationService,
        ILicenseManagerService licenseManagerService,
        ILoggerFactory loggerFactory,
        TargetProduct targetProduct)
    {
        TargetProduct = targetProduct;

        _accountManager = accountManager.ThrowIfNull(nameof(accountManager));
        _authenticationService = authenticationService.ThrowIfNull(nameof(authenticationService));
        _licenseManagerService = licenseManagerService.ThrowIfNull(nameof(licenseManagerService));

        _logger = loggerFactory.ThrowIfNull(nameof(loggerFactory)).CreateLogger(GetType());
    }

    /// <summary>
    /// Gets a licensed token for the selected license of the logged in user. If no user account exists,
    /// no license is selected, or no token could be retrieved, an exception will be thrown.
    /// </summary>
    /// <param name="options">The options for retrying a request</param>
    /// <returns>The access token of the licensed token</returns>
    /// <exception cref="AuthorizationTokenNotAvailableException">There's no active account, no license selected, or no token was returned</exception>
    public async Task<string?> GetLicensedToken(PollyRetryPolicyOptions? options = null)
    {
        if (_accountManager.ActiveAccount == null)
        {
            throw new AuthorizationTokenNotAvailableException(true, "No active account found. Please sign in and try again.");
        }

        // The indexer assumes a licence assignment manager is registered for TargetProduct; what a
        // missing key does depends on that collection.
        var licenseAssignmentManager = _accountManager.LicenseAssignmentManagers[TargetProduct];

        //Get the selected license
        var selectedLicense = licenseAssignmentManager.SelectedLicense ?? _accountManager.ActiveAccount.LicenseAssignments.FirstOrDefault(la => la.TargetProduct == TargetProduct);

        // Reached when nothing is selected and the active account has no assignment for this
        // product.
        if (selectedLicense == null)
            throw new AuthorizationTokenNotAvailableException("No license selected for the active account. Please select a valid license.");

        var token = await licenseAssignmentManager.GetValidLicenseToken(selectedLicense, options);

        if (token == null)
            throw new AuthorizationTokenNotAvailableException("Token returned was null");

        return token.AccessToken;
    }

    /// <summary>
    /// Get a valid, unlicensed token for gateway products. The last unlicensed token is reused while it has not expired and belongs to the active user.
    /// If the user account does not exist, or the user access token has expired, an exception will be thrown.
    /// </summary>
    /// <returns>An unlicensed token</returns>
    /// <exception cref="AuthorizationTokenNotAvailableException">There's no active user, or the unlicensed token could not be retrieved</exception>
    public virtual async Task<string?> GetUnlicensedToken()
    {
        // Refreshing first means a sign-out or user switch is seen before the cache is checked.
        var activeAccount = await _accountManager.RefreshActiveUserAccount();

        if (activeAccount == null)
        {
            // This always throws, so the return below only satisfies the compiler.
            LogAndThrowException("Failed to get license token. No active user found.", true);
            return string.Empty;
        }

        var licensedToken = _lastUnlicenseToken;

        // A token issued to a previous user is discarded even if unexpired, so switching accounts
        // never reuses another user's token.
        if (licensedToken == null || licensedToken.IsExpired || TokenClaimsParser.GetClaim(licensedToken.AccessToken, "sub") != activeAccount.UserAccountId)
        {
            try
            {
                // Get new b2c token
                var authenticatedUser = await _authenticationService.GetTokenSilentAsync(activeAccount, false);

                // Get unlicensed token.
                var accessToken = await _licenseManagerService.GetUnlicensedToken(authenticatedUser.Token, TargetProduct);

                // Only the access token is kept; the other two fields are set to empty strings.
                _lastUnlicenseToken = licensedToken = new LicenseToken(accessToken!, string.Empty, string.Empty);
            }
            catch (AccountTokenNotAvailableException e)
            {
                // Silent sign-in failures keep the "user not logged in" flag so callers can prompt
                // for sign-in.
                throw new AuthorizationTokenNotAvailableException(true, e.Message, e);
            }
            catch (Exception e)
            {
                // Any other failure becomes an AuthorizationTokenNotAvailableException without the
                // flag; the return below is never reached.
                LogAndThrowException("Failed to get unlicensed token: " + e.Message);
                return string.Empty;
            }
        }

        return licensedToken.AccessToken;
    }

    /// <summary>
    /// Attempts to get a licensed token for the currently logged in user. If this fails, an unlicensed token is requested instead.
    /// </summary>
    /// <returns>The best available token, or null if no suitable token could be found</returns>
    public async Task<string?> GetBestAvailableToken()
    {
        //Attempt to get a token with all of your features
        try
        {
            // Every exception from the licensed path is caught below, so a missing account or
            // licence always falls through to the unlicensed attempt.
            var token = await GetLicensedToken();

            if (token != null)
                return token;

            _logger.LogWarning("Failed to get a licensed token for {TargetProduct}. Falling back to unlicensed", TargetProduct);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to get a licensed token for {TargetProduct}. Falling back to unlicensed", TargetProduct);
        }

        //Attempt to get a token with just the base level features
        try
        {
            return await GetUnlicensedToken();
        }
        catch (AccountTokenNotAvailableException e)
        {
            // Only AccountTokenNotAvailableException is turned into null here;
            // AuthorizationTokenNotAvailableException from GetUnlicensedToken reaches the caller.
            _logger.LogWarning(e, "Could not find suitable license token for {TargetProduct}", TargetProduct);
            return null;
        }
    }

    /// <summary>
    /// Logs then throws; callers must treat a call to this as leaving the method.
    /// </summary>
    private void LogAndThrowException(string message, bool userNotLoggedIn = false)
    {
        _logger.LogWarning(message);
        throw new AuthorizationTokenNotAvailableException(userNotLoggedIn, message);
    }
}
