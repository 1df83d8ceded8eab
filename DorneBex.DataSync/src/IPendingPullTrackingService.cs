using DorneBex.DataSync.Model;

namespace DorneBex.DataSync;

/// <summary>
/// Provides helper methods to determine if there is any pending remote cloud changes that have not been pulled locally.
/// </summary>
/// <remarks>
/// This is only rough, it doesn't take into account local changes to the record.
/// It's quite possible that your local changes in this project will win.
/// </remarks>
public interface IPendingPullTrackingService : IDisposable
{
    /// <summary>
    /// Gets the number of pending pull operations for the given tables.
    /// </summary>
    /// <param name="includeDeleted">True to include records that were removed from the cloud.</param>
    /// <param name="tableInformation">Which tables to search.</param>
    /// <returns>The number of records that need to be pulled.</returns>
    Task<long> GetPendingPull(bool includeDeleted, params PendingTableInformation[] tableInformation);
}
