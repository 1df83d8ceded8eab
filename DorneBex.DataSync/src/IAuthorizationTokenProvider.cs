namespace DorneBex.DataSync;

/// <summary>
/// Supplies the bearer tokens added to sync requests.
/// </summary>
public interface IAuthorizationTokenProvider
{
    Uri BackendUri { get; }

    /// <summary>Returns the cached (or freshly minted) DataSyncClient token.
    /// <paramref name="options"/> overrides the provider's resilience-policy
    /// configuration for this call only — the sync path passes a lighter policy
    /// so its recovery loop doesn't compound with the policy's own retries.</summary>
    Task<string> GetLicensedToken(ResilienceOptions? options = null);
    /// <summary>
    /// Gives a token with no licence check, for calls that do not need a licensed sync token.
    /// </summary>
    Task<string> GetUnlicensedToken();

    /// <summary>Invalidates the cached DataSyncClient token — the next
    /// <see cref="GetLicensedToken"/> call will fetch a new one.
    /// Called from sync retry paths on 401 because the server may
    /// have rotated the token out from under the cache (or the token may have
    /// expired).</summary>
    void MarkLicenseTokenAsStale();
}
