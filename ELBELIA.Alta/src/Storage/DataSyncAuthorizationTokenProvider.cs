/*
 * Adapts the licensing token provider to the DataSync interface. It takes the backend address from
 * the user's settings, converts DataSync resilience options into the licensing library's retry
 * options, and marks tokens stale through the primary licence manager of the account manager.
 */
using DorneBex.DataSync;
using DorneBex.Licensing.Ioc;
using DorneBex.Licensing.Subscription.Interfaces;

namespace ELBELIA.Alta.Storage;

/// <summary>
/// The tokens map sync sends to the cloud backend: those of the licence service, for the backend
/// the user's settings name.
/// </summary>
public sealed class DataSyncAuthorizationTokenProvider : IAuthorizationTokenProvider
{
    private readonly ISettings _settings;
    private readonly DorneBex.Licensing.Services.Interfaces.IAuthorizationTokenProvider _tokens;
    private readonly IAccountManager _accountManager;

    public DataSyncAuthorizationTokenProvider(DorneBex.Licensing.Services.Interfaces.IAuthorizationTokenProvider tokens, ISettings settings, IAccountManager accountManager)
    {
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
    }

    /// <summary>
    /// Built anew on each read from the settings string, so a changed backend address takes effect
    /// at once; a malformed string makes the Uri constructor throw.
    /// </summary>
    public Uri BackendUri => new(_settings.BackendSettings.Uri);

    /// <summary>
    /// Copies each resilience field one to one. With no options, null is passed on to the licensing
    /// provider.
    /// </summary>
    public Task<string> GetLicensedToken(ResilienceOptions? options = null) =>
        _tokens.GetLicensedToken(options is null ? null! : new PollyRetryPolicyOptions
        {
            NumberOfRetries = options.NumberOfRetries,
            RetryIntervalInMilliseconds = options.RetryIntervalInMilliseconds,
            ExceptionsAllowedBeforeBreaking = options.ExceptionsAllowedBeforeBreaking,
            DurationOfBreakInSeconds = options.DurationOfBreakInSeconds,
        });

    public Task<string> GetUnlicensedToken() => _tokens.GetUnlicensedToken();

    public void MarkLicenseTokenAsStale() => _accountManager.PrimaryLicenseManager.MarkLicenseTokenAsStale();
}
