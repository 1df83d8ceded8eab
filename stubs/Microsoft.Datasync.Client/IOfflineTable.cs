// Stand-in for Microsoft.Datasync.Client (not served): a table kept in the offline store and synchronized with the service.
using System.Linq.Expressions;
using Microsoft.Datasync.Client.Offline;

namespace Microsoft.Datasync.Client;

public interface IOfflineTable
{
    string TableName { get; }

    DatasyncClient ServiceClient { get; }

    /// <summary>
    /// Sends this table's queued changes.
    /// </summary>
    Task PushItemsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the service's changes since the last pull.
    /// </summary>
    Task PullItemsAsync(CancellationToken cancellationToken = default);

    Task PullItemsAsync(PullOptions? options, CancellationToken cancellationToken = default);
}

/// <summary>
/// Reading every item of an offline table.
/// </summary>
public interface IReadOnlyOfflineTable<T>
{
    IAsyncEnumerable<T> GetAsyncItems();
}

public interface IOfflineTable<T> : IOfflineTable, IReadOnlyOfflineTable<T>
{
    ITableQuery<T> CreateQuery();

    /// <summary>
    /// The item with the id, or null when the table has none.
    /// </summary>
    Task<T?> GetItemAsync(string id, CancellationToken cancellationToken = default);

    Task InsertItemAsync(T item, CancellationToken cancellationToken = default);

    Task ReplaceItemAsync(T item, CancellationToken cancellationToken = default);

    Task DeleteItemAsync(T item, CancellationToken cancellationToken = default);

    ITableQuery<T> Where(Expression<Func<T, bool>> predicate);

    ITableQuery<U> Select<U>(Expression<Func<T, U>> selector);

    ITableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);

    ITableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector);

    ITableQuery<T> Skip(int count);

    ITableQuery<T> Take(int count);

    IAsyncEnumerable<T> ToAsyncEnumerable();

    Task<List<T>> ToListAsync(CancellationToken cancellationToken = default);

    Task<long> LongCountAsync(CancellationToken cancellationToken = default);

    Task<int> CountAsync(CancellationToken cancellationToken = default);
}
