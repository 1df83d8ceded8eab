using Microsoft.Datasync.Client;

namespace DorneBex.DataSync;

/// <summary>
/// Helpers over offline table queries.
/// </summary>
internal static class TableQueryExtensions
{
    /// <summary>
    /// Whether the query matches at least one item; reads at most one.
    /// </summary>
    public static async Task<bool> HasAny<T>(ITableQuery<T> query)
        => await query.Take(1).LongCountAsync().ConfigureAwait(false) > 0;
}
