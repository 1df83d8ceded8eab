using System.Text.Json;
using Microsoft.Extensions.Logging;
using DorneBex.Licensing.Model;
using Polly;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.Licensing.Utils;

namespace DorneBex.Licensing.Subscription;

/// <summary>
/// Respsonsible for providing user account information
/// </summary>
public sealed class AccountRepository : IAccountRepository, IDisposable
{
    private const string UserAccountsFileName = "accounts.json";
    private const string PublicKeysFileName = "publickeys.json";
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);
    private readonly ILogger _logger;
    private readonly string _publicKeysFile;

    private List<UserAccount>? _userAccounts;
    private PublicKeys? _publicKeys;

    /// <summary>
    /// Default Constructor
    /// </summary>
    /// <param name="localUserAppDataRoot">File root for where user accounts are stored</param>
    /// <param name="logger">Logger factory instance</param>
    public AccountRepository(string localUserAppDataRoot, ILogger<AccountRepository> logger)
    {
        _logger = logger.ThrowIfNull();
        UserAccountsFilePath = SetupFile(localUserAppDataRoot.ThrowIfNull(), UserAccountsFileName);
        _publicKeysFile = SetupFile(localUserAppDataRoot, PublicKeysFileName);
    }

    /// <summary>
    /// The active account has changed.
    /// </summary>
    public event EventHandler<AsyncEventArgs>? ActiveAccountChanged;

    /// <summary>
    /// An event that is raised when a component requires a JWT public keys update.
    /// </summary>
    public event EventHandler<AsyncEventArgs>? TriggerJwkPublickKeysRefresh;

    /// <summary>
    /// Expose the private content as a public property so it can be abstracted out
    /// </summary>
    public string UserAccountsFilePath { get; init; }

    /// <summary>
    /// Adds or updates a <see cref="UserAccount"/>
    /// </summary>
    /// <param name="userAccountId"></param>
    /// <param name="givenName"></param>
    /// <param name="familyName"></param>
    /// <param name="emails"></param>
    /// <returns>The updated user account</returns>
    public async Task<UserAccount> AddOrUpdateUserAccount(
        string userAccountId,
        string? givenName,
        string? familyName,
        string[] emails)
    {
        _logger.LogDebug("Adding or updating user account {emails}", string.Join(", ", emails));

        UserAccount? updatedAccount = null;
        var cachedUserAccounts = await GetUserAccountsFromCacheOrFileAsync();
        // SingleOrDefault throws if two saved accounts share an ID.
        var cachedAccount = cachedUserAccounts.SingleOrDefault(a => a.UserAccountId == userAccountId);

        if (cachedAccount is not null)
        {
            var index = cachedUserAccounts.IndexOf(cachedAccount);
            updatedAccount = cachedAccount with
            {
                GivenName = givenName,
                FamilyName = familyName,
                Emails = emails
            };
            cachedUserAccounts[index] = updatedAccount;
        }
        else
        {
            // A new account starts inactive and has no license assignments.
            updatedAccount = new UserAccount(userAccountId, givenName, familyName, emails, [], false);
            cachedUserAccounts.Add(updatedAccount);
        }

        await SaveAccountsToFile(cachedUserAccounts);
        return updatedAccount;
    }

    /// <summary>
    /// Adds or updated the <see cref="LicenseToken"/> associated with <paramref name="userAccount"/>.
    /// </summary>
    /// <param name="userAccount">The User Account the license token is associated with</param>
    /// <param name="licenseToken">The token to add or update</param>
    /// <returns>The updated <see cref="UserAccount"/></returns>
    public async Task<UserAccount> AddOrUpdateLicenseTokenAsync(
        UserAccount userAccount,
        LicenseToken licenseToken)
    {
        List<UserAccount> allUserAccounts = await GetUserAccountsFromCacheOrFileAsync();

        UserAccount cachedUserAccount = allUserAccounts.Single(a => a.UserAccountId == userAccount.UserAccountId);
        UserAccount updatedAccount = cachedUserAccount.AddLicenseToken(licenseToken, true);
        int index = allUserAccounts.IndexOf(cachedUserAccount);

        allUserAccounts[index] = updatedAccount;
        await SaveAccountsToFile(allUserAccounts);

        return updatedAccount;
    }

    /// <summary>
    /// Adds or updates license assignments for a given user's target product.
    /// </summary>
    /// <param name="account"> The user account to which the license assignments will be added </param>
    /// <param name="licenseAssignments"> The license assignments to be added for each target product. </param>
    /// <param name="targetProducts"> The product to which the license assignments will be added </param>
    /// <returns> The updated <see cref="UserAccount"/> containing the specified license assignments. </returns>
    /// <exception cref="InvalidOperationException"> Thrown when the user account is not found locally. </exception>
    /// <exception cref="ArgumentException"> Thrown when no target product is given </exception>
    public async Task<UserAccount> AddOrUpdateLicenseAssignmentsPerTargetProductAsync(
        UserAccount account,
        IReadOnlyList<LicenseAssignment> licenseAssignments,
        params TargetProduct[] targetProducts)
    {
        // Assignments are merged per target product, so an empty list would give the merge nothing
        // to replace.
        if (targetProducts.Length < 1)
        {
            throw new ArgumentException("targetProducts must be set to at least one target product");
        }

        List<UserAccount> allUserAccounts = await GetUserAccountsFromCacheOrFileAsync();

        UserAccount? cachedUserAccount = allUserAccounts.FirstOrDefault(a => a.UserAccountId == account.UserAccountId);

        if (cachedUserAccount == null)
        {
            _logger.LogWarning("Attempted to add license assignments for a user account that does not exist locally. UserAccountId: {0}", account.UserAccountId);
            throw new InvalidOperationException("User account must be added before adding license assignments.");
        }

        var updatedAssignments = await MergeRemoteWithUsersLicenseAssignments(cachedUserAccount, licenseAssignments, targetProducts);
        UserAccount updatedAccount = cachedUserAccount with { LicenseAssignments = updatedAssignments };
        // Looks the account up again by ID to find its position in the list. The list is unchanged
        // since cachedUserAccount was read from it, so this finds the same slot.
        var index = allUserAccounts.IndexOf(allUserAccounts.Single(a => a.UserAccountId == cachedUserAccount.UserAccountId));

        allUserAccounts[index] = updatedAccount;
        await SaveAccountsToFile(allUserAccounts);

        // Listeners are told about assignment changes only for the active account.
        if (updatedAccount.IsActive)
        {
            await RaiseActiveAccountChanged();
        }

        return updatedAccount;
    }

    /// <summary>
    /// Removes a <see cref="LicenseToken"/> associated the specified <see cref="LicenseAssignment"/> and updates the associated user account information.
    /// </summary>
    /// <param name="assignment"></param>
    /// <returns>Updated <see cref="UserAccount"/> without the license token.</returns>
    public async Task<UserAccount> RemoveLicenseTokenAsync(LicenseAssignment assignment)
    {
        List<UserAccount> allUserAccounts = await GetUserAccountsFromCacheOrFileAsync();
        UserAccount cachedUserAccount = allUserAccounts.Single(a => a.UserAccountId == assignment.UserAccountId);
        UserAccount updatedAccount = cachedUserAccount.RemoveLicenseToken(assignment);

        int index = allUserAccounts.IndexOf(cachedUserAccount);
        allUserAccounts[index] = updatedAccount;

        await SaveAccountsToFile(allUserAccounts);

        // Listeners are told about token removal only for the active account.
        if (updatedAccount.IsActive)
        {
            await RaiseActiveAccountChanged();
        }

        return updatedAccount;
    }

    /// <summary>
    /// Retrieves all user accounts from cache or a backing store if not available.
    /// </summary>
    /// <returns></returns>
    public async Task<IEnumerable<UserAccount>> GetUserAccountsAsync()
    {
        var allAccounts = await GetUserAccountsFromCacheOrFileAsync();

        return allAccounts;
    }

    /// <summary>
    /// Gets the current active user account from cache or a backing store if one exists.
    /// </summary>
    /// <returns>Active <see cref="UserAccount"/>.</returns>
    public async Task<UserAccount?> GetActiveUserAccountAsync()
    {
        var cachedUserAccounts = await GetUserAccountsFromCacheOrFileAsync();
        var activeAccount = cachedUserAccounts.SingleOrDefault(a => a.IsActive);

        return activeAccount;
    }

    /// <summary>
    /// Retrieves <see cref="UserAccount"/> by <see cref="UserAccount.UserAccountId"/>
    /// </summary>
    /// <param name="userAccountId"></param>
    /// <returns></returns>
    public async Task<UserAccount> GetUserAccountByUserAccountIdAsync(string userAccountId)
    {
        var cachedUserAccounts = await GetUserAccountsFromCacheOrFileAsync();
        // First throws when no account has this ID.
        var userAccount = cachedUserAccounts.First(a => a.UserAccountId == userAccountId);

        return userAccount;
    }

    #region Remove UserAccount

    /// <summary>
    /// Removes a <see cref="UserAccount"/>
    /// </summary>
    public async Task RemoveUserAccountAsync(UserAccount userAcccount)
    {
        List<UserAccount> allUserAccounts = await GetUserAccountsFromCacheOrFileAsync();
        // Removing an unknown ID still rewrites the file with the list unchanged.
        var updatedAccounts = allUserAccounts.Where(a => a.UserAccountId != userAcccount.UserAccountId).ToList();

        await SaveAccountsToFile(updatedAccounts);
    }

    #endregion Remove UserAccount

    #region Target Product License Assignments

    /// <summary>
    /// Retrieves all license assignments for the given user and target product.
    /// </summary>
    /// <param name="userAccount">The user account to retrieve license assignments for.</param>
    /// <param name="targetProduct">The target product to filter license assignments by.</param>
    /// <returns>List of license assignments filtered by target product.</returns>
    public async Task<IReadOnlyList<LicenseAssignment>> GetTargetProductLicenseAssignmentsForUser(
        UserAccount userAccount,
        TargetProduct targetProduct)
    {
        List<UserAccount> allUserAccounts = await GetUserAccountsFromCacheOrFileAsync();
        var cachedUserAccount = allUserAccounts.FirstOrDefault(a => a.UserAccountId == userAccount.UserAccountId);

        var filteredLicenseAssignments = cachedUserAccount?.LicenseAssignments
            .Where(x => x.TargetProduct == targetProduct)
            .ToList()
            .AsReadOnly();

        // An account that is not saved locally gives an empty list rather than null.
        return filteredLicenseAssignments ?? new List<LicenseAssignment>().AsReadOnly();
    }

    /// <summary>
    /// Sets the selected target product license assignment for a user, persists the updated state in the local user account file and returns the updated user account.
    /// </summary>
    /// <param name="licenseAssignment">The license assignment to be set as the selected to the selected state.</param>
    /// <returns>The updated license assignment with selected state set to selected.</returns>
    public async Task<LicenseAssignment> SetSelectedLicenseAssignmentAsync(LicenseAssignment licenseAssignment)
    {
        List<UserAccount> allUserAccounts = await GetUserAccountsFromCacheOrFileAsync();
        UserAccount cachedUserAccount = allUserAccounts.Single(a => a.UserAccountId == licenseAssignment.UserAccountId);
        // Single throws if the account does not hold this assignment ID.
        LicenseAssignment updatedAssignment = cachedUserAccount.LicenseAssignments.Single(x => x.LicenseAssignmentId == licenseAssignment.LicenseAssignmentId);

        UserAccount updatedAccount = cachedUserAccount.SetSelectedLicenseAssignment(updatedAssignment);

        int index = allUserAccounts.IndexOf(cachedUserAccount);
        allUserAccounts[index] = updatedAccount;

        await SaveAccountsToFile(allUserAccounts);
        return updatedAssignment;
    }

    #endregion Target Product License Assignments

    #region Account Management

    /// <summary>
    /// Sets the active user account.
    /// </summary>
    /// <param name="userAccount">The user account to set as the activate account.</param>
    /// <returns>The updated user account with active state set to activated.</returns>
    public async Task<UserAccount> SetActiveAccountAsync(UserAccount userAccount)
    {
        _logger.LogDebug("Setting active user account {0}", userAccount);

        List<UserAccount> allUserAccounts = await GetUserAccountsFromCacheOrFileAsync();

        try
        {
            // SingleOrDefault throws if more than one account is flagged active. The code below
            // keeps at most one account active by deactivating the old one first.
            UserAccount? previousActiveAccount = allUserAccounts.SingleOrDefault(a => a.IsActive);

            if (previousActiveAccount?.UserAccountId == userAccount.UserAccountId)
            {
                // Re-activating the current account does not save and raises no event.
                return previousActiveAccount;
            }

            if (previousActiveAccount is not null)
            {
                UserAccount previosActiveAccountUpdate = previousActiveAccount.DeactivateAccount();
                int previousActiveAccountNewIndex = allUserAccounts.IndexOf(previousActiveAccount);
                allUserAccounts[previousActiveAccountNewIndex] = previosActiveAccountUpdate;
            }

            UserAccount userAccountUpdate = allUserAccounts.Single(a => a.UserAccountId == userAccount.UserAccountId);
            UserAccount updatedAccount = userAccountUpdate.ActivateAccount();
            var index = allUserAccounts.IndexOf(userAccountUpdate);

            allUserAccounts[index] = updatedAccount;
            await SaveAccountsToFile(allUserAccounts);
            // The event is raised only after the file is written, so handlers read the saved
            // state.
            await RaiseActiveAccountChanged();

            return updatedAccount;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Setting active account for {nameof(UserAccount.UserAccountId)} {userAccount?.UserAccountId} failed");
            throw;
        }
    }

    #endregion Account Management

    #region Public Keys

    /// <summary>
    /// Updates the public keys for the license tokens.
    /// </summary>
    /// <param name="keys">Public keys <see cref="PublicKeys"/></param>
    public async Task UpdateLicenseTokenPublicKeys(PublicKeys keys)
    {
        _publicKeys = keys;

        _logger.LogDebug("Updating public keys");
        // The cache is set before the write, so the keys are available in memory even if the write
        // fails.
        string json = _publicKeys.Serialize(new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_publicKeysFile, json).ConfigureAwait(false);
    }

    #endregion Public Keys

    /// <summary>
    /// Loads the file only once and then always returns the same cached list instance. Callers edit
    /// that list in place and hand it to SaveAccountsToFile, which keeps the cache and the file in
    /// step.
    /// </summary>
    private async Task<List<UserAccount>> GetUserAccountsFromCacheOrFileAsync()
    {
        await _semaphoreSlim.WaitAsync();
        try
        {
            // don't retrieve if we've already gotten the accounts
            if (_userAccounts is null)
            {
                try
                {
                    var content = await File.ReadAllTextAsync(UserAccountsFilePath);
                    _userAccounts = content.Deserialize<List<UserAccount>>() ?? [];
                    _logger.LogDebug("Found {0} user accounts stored in {1}", _userAccounts.Count, UserAccountsFilePath);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Unable to get useraccounts from {0}", UserAccountsFilePath);
                    // After a failed read _userAccounts stays null, so the next call tries the
                    // file again.
                    throw;
                }
            }

            return _userAccounts;
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// Retrieves public keys from cache or file system. We retry up to 3 times to handle any failures getting the cached file.
    /// </summary>
    public async Task<PublicKeys?> GetPublicKeysFromCacheOrFileAsync()
    {
        // This shares the one semaphore used for the account list. SemaphoreSlim is not reentrant,
        // so this method must not be called from inside GetUserAccountsFromCacheOrFileAsync or
        // SaveAccountsToFile.
        await _semaphoreSlim.WaitAsync();

        try
        {
            return await GetPublicKeysWithRetryAsync(0);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Failed to deserialize public keys from file.");
            return null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An unexpected error occurred while getting public keys.");
            throw;
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// Resolves the public keys with at most 3 file or refresh attempts. Each step either returns
    /// the cached keys or increments attempt and recurses. When the file is missing or empty, the
    /// refresh handler is expected to write the keys, for example through
    /// UpdateLicenseTokenPublicKeys, which sets _publicKeys so the next call returns them. If no
    /// keys appear after 3 attempts, null is returned.
    /// </summary>
    private async Task<PublicKeys?> GetPublicKeysWithRetryAsync(int attempt = 0)
    {
        if (_publicKeys is not null)
        {
            return _publicKeys;
        }

        if (attempt >= 3)
        {
            return null;
        }

        attempt++;
        FileInfo publicKeysFile = new(_publicKeysFile);

        if (!publicKeysFile.Exists || publicKeysFile.Length == 0)
        {
            _logger.LogWarning("No local public keys for license token exist. Attempt {attempt} of {maxAttempts}.", attempt, 3);
            if (TriggerJwkPublickKeysRefresh is not null)
            {
                await TriggerJwkPublickKeysRefresh.InvokeAsync(this, new AsyncEventArgs());
                // The same attempt count is passed on, so a handler that never supplies keys ends
                // the loop at 3.
                return await GetPublicKeysWithRetryAsync(attempt);
            }

            _logger.LogWarning($"No trigger configured to update JWK Public Keys");
            // With no handler there is nobody to fetch the keys, so retrying cannot help.
            return null;
        }

        var content = await File.ReadAllTextAsync(_publicKeysFile);
        _publicKeys = content.Deserialize<PublicKeys>();

        // Recursing here returns the keys that were just deserialized. If deserialization produced
        // null, the file is read again on the next attempt.
        return await GetPublicKeysWithRetryAsync(attempt);
    }

    private async Task RaiseActiveAccountChanged()
    {
        if (ActiveAccountChanged is not null)
        {
            await ActiveAccountChanged.InvokeAsync(this, new AsyncEventArgs());
        }
    }

    private async Task SaveAccountsToFile(List<UserAccount> accounts)
    {
        await _semaphoreSlim.WaitAsync();

        try
        {
            // The cache is replaced before the write. If the write fails, memory holds the new
            // list while the file still holds the old one.
            _userAccounts = accounts;
            _logger.LogDebug("Updating user accounts file");
            var json = accounts.Serialize(new JsonSerializerOptions { WriteIndented = true });

            await File.WriteAllTextAsync(UserAccountsFilePath, json).ConfigureAwait(false);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    private string SetupFile(string root, string fileName)
    {
        var basePath = root + @"\.licenses";
        var filePath = basePath + $@"\{fileName}";

        if (!File.Exists(filePath))
        {
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }

            File.Create(filePath).Dispose();
        }

        return filePath;
    }

    /// <summary>
    /// Builds the assignment list for an account after a server refresh. Remote assignments for the
    /// given target products replace the saved ones for those products, and saved assignments for
    /// other products are kept. Example: saved holds A (product X, selected) and B (product Y),
    /// remote holds A and C for X, and targetProducts is [X]. The result is A (kept selected), then
    /// C, then B.
    /// </summary>
    private async Task<IReadOnlyList<LicenseAssignment>> MergeRemoteWithUsersLicenseAssignments(UserAccount userAccount, IEnumerable<LicenseAssignment> remote, TargetProduct[] targetProducts)
    {
        List<LicenseAssignment> assignments = [];
        HashSet<string> processedIds = [];

        // Add assignments that are of the same target product require additional merge handling
        foreach (LicenseAssignment assignment in remote.Where(a => targetProducts.Contains(a.TargetProduct)))
        {
            // Remote entries with an ID already seen are dropped, so each LicenseAssignmentId
            // appears once and the first remote copy wins.
            if (processedIds.Add(assignment.LicenseAssignmentId))
            {
                LicenseAssignment assignmentToAdd = assignment;
                LicenseAssignment? oldAssignment = userAccount.LicenseAssignments?.FirstOrDefault(al => al.LicenseAssignmentId == assignmentToAdd.LicenseAssignmentId);

                if (oldAssignment is not null)
                {
                    // Sets cached license token on latest assignment if cached has license token that is valid
                    if (oldAssignment.LicenseToken is not null && oldAssignment.LicenseToken.IsValidLocallyAsync(await GetPublicKeysFromCacheOrFileAsync(), _logger) || oldAssignment.IsSelected)
                    {
                        assignmentToAdd = assignmentToAdd with { LicenseToken = oldAssignment.LicenseToken };
                    }

                    // Selection is a local choice that the server copy does not carry, so it is
                    // restored from the saved assignment.
                    if (oldAssignment.IsSelected)
                    {
                        assignmentToAdd = assignmentToAdd with { IsSelected = true };
                    }
                }

                assignments.Add(assignmentToAdd);
            }
        }

        // add existing license assignments that do not exist in the new assignments list and is not same target product
        var existingIds = assignments.Select(a => a.LicenseAssignmentId).ToHashSet();
        // Only assignments for products outside targetProducts are kept from the saved list. A
        // saved assignment for a target product that the server no longer returns is therefore
        // dropped. existingIds.Add also stops a saved ID that already came from the remote list
        // from being added twice.
        assignments.AddRange(userAccount.LicenseAssignments?.Where(la => !targetProducts.Contains(la.TargetProduct) && existingIds.Add(la.LicenseAssignmentId))
            ?? []);

        return assignments;
    }

    /// <summary>
    /// Dispose of the semaphore slim
    /// </summary>
    public void Dispose()
    {
        _semaphoreSlim.Dispose();
    }
}
