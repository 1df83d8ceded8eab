/*
 * Declares the account-level licensing contract: choosing, refreshing and logging out user
 * accounts, authenticating, and looking up subscriptions and license assignments. It also covers
 * validating license tokens against public keys, which are refreshed only when the device is
 * online. Product-specific license work goes through per-product ILicenseAssignmentManager
 * instances, one of which is designated primary. Events report active-account changes, successful
 * authentication and detected offline state.
 */
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;

namespace DorneBex.Licensing.Subscription.Interfaces;

public interface IAccountManager
{
    UserAccount ActiveAccount { get; }
    Task<bool> UserAccountExistsAsync();
    Task<bool> IsOnline(string? deviceOfflineMessage = null);
    event EventHandler<AsyncEventArgs>? ActiveAccountChanged;
    event EventHandler<AsyncEventArgs>? AuthenticationSucceeded;
    event EventHandler<DeviceOfflineDetectedEventArgs>? DeviceOfflineDetected;
    /// <summary>
    /// Keyed by TargetProduct, so each product maps to at most one assignment manager.
    /// </summary>
    IReadOnlyDictionary<TargetProduct, ILicenseAssignmentManager> LicenseAssignmentManagers { get; }
    ILicenseAssignmentManager PrimaryLicenseManager { get; }
    Task<bool> AuthenticateUserAsync();
    Task SetActiveUserAccountAsync(UserAccount userAccount);
    Task<UserAccount> RefreshActiveUserAccount();
    Task<UserAccount?> GetUserAccountByUserAccountIdAsync(string userAccountId);
    Task<IReadOnlyList<UserAccount>> GetUserAccountsAsync();
    Task<LogoutLevel> LogoutUserAsync(UserAccount userAccount);
    Task<LogoutLevel> LogoutActiveUserAsync();
    Task MarkActiveUserAccountDeletedAsync();
    Task<IReadOnlyList<SubscriptionInformation>> GetSubscriptionsForUser(UserAccount userAccount, TargetProduct? targetProduct = null);
    Task<bool> ActiveUserHasAccessTo(LicenseScope licensed);
    Task<bool> CurrentUserHasValidLicenseSelectedAsync();
    /// <summary>
    /// Null result must be handled by callers.
    /// </summary>
    Task<PublicKeys?> UpdateJwksIfOnline();
    /// <summary>
    /// Takes the caller's logger.
    /// </summary>
    Task<bool> ValidateTokenLocallyAsync(LicenseToken token, ILogger callerLogger);
    Task<IReadOnlyList<LicenseAssignment>> FetchAndMergeAllLicenseAssignmentsAsync(UserAccount userAccount, TargetProduct? filterProduct = null);
}
