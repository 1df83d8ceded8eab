namespace DorneBex.Licensing.Subscription.EventArgs;

/// <summary>
/// Event arguments for token refresh success events
/// </summary>
public class TokenRefreshSuccededEventArgs : AsyncEventArgs
{
    private readonly string _userAccountId;
    private readonly string _licenseAssignmentId;
    private readonly string _accessToken;
    /// <summary>
    /// Initializes a new instance of the TokenRefreshSuccededEventArgs class
    /// </summary>
    /// <param name="userAccountId">The user account ID for which the token was refreshed</param>
    /// <param name="licenseAssignmentId">The license assignment ID for which the token was refreshed</param>
    /// <param name="accessToken">The new access token</param>
    public TokenRefreshSuccededEventArgs(string userAccountId, string licenseAssignmentId, string accessToken)
    {
        _userAccountId = userAccountId;
        _licenseAssignmentId = licenseAssignmentId;
        // A null access token becomes an empty string, so AccessToken never returns null. The
        // license assignment id is stored but not exposed by any property.
        _accessToken = accessToken ?? string.Empty;
    }

    /// <summary>
    /// Gets the user account ID for which the token was refreshed
    /// </summary>
    public string UserAccountId => _userAccountId;

    /// <summary>
    /// Gets the access token
    /// </summary>
    public string AccessToken => _accessToken;
}
