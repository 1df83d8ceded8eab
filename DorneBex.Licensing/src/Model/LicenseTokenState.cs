namespace DorneBex.Licensing.Model;

/// <summary>
/// The state of a license token, specifically whether the token is valid or not.
/// Valid, Expired, SubscriptionExpired, RefreshNeeded
/// </summary>
public enum LicenseTokenState
{
    /// <summary>
    /// RefreshNeeded is distinct from Expired: the token can still be renewed.
    /// </summary>
    Valid, Expired, SubscriptionExpired, RefreshNeeded
}
