/*
 * Declares the persistence contract for user accounts, their license tokens and per-product
 * license assignments, plus the active-account marker and the public keys used for token checks.
 * Most mutating methods return a nullable UserAccount, so callers must handle a null result.
 */
using DorneBex.Licensing.Model;
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Subscription.Interfaces;

public interface IAccountRepository
{
    Task<UserAccount?> AddOrUpdateUserAccount(string userAccountId, string givenName, string familyName, string[] emails);
    Task<UserAccount?> AddOrUpdateLicenseTokenAsync(UserAccount userAccount, LicenseToken licenseToken);
    /// <summary>
    /// Products are passed separately from the assignments.
    /// </summary>
    Task<UserAccount?> AddOrUpdateLicenseAssignmentsPerTargetProductAsync(UserAccount account, IReadOnlyList<LicenseAssignment> licenseAssignments, TargetProduct[] targetProducts);
    Task<IEnumerable<UserAccount>> GetUserAccountsAsync();
    Task<UserAccount?> GetActiveUserAccountAsync();
    Task<UserAccount?> GetUserAccountByUserAccountIdAsync(string userAccountId);
    Task<IReadOnlyList<LicenseAssignment>> GetTargetProductLicenseAssignmentsForUser(UserAccount userAccount, TargetProduct targetProduct);
    Task<LicenseAssignment?> SetSelectedLicenseAssignmentAsync(LicenseAssignment assignment);
    Task<UserAccount?> SetActiveAccountAsync(UserAccount userAccount);
    /// <summary>
    /// Shares its name and argument type with the event on IAccountManager.
    /// </summary>
    event EventHandler<AsyncEventArgs>? ActiveAccountChanged;
    Task RemoveUserAccountAsync(UserAccount userAccount);
    Task<UserAccount?> RemoveLicenseTokenAsync(LicenseAssignment assignment);
    Task UpdateLicenseTokenPublicKeys(PublicKeys keys);
    Task<PublicKeys?> GetPublicKeysFromCacheOrFileAsync();
    /// <summary>
    /// Event name keeps its spelling.
    /// </summary>
    event EventHandler<AsyncEventArgs>? TriggerJwkPublickKeysRefresh;
}
