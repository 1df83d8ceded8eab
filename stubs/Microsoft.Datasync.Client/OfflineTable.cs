// Stand-in for Microsoft.Datasync.Client (not served): reads and writes items of one offline table and queues the writes for push.
using System.Linq.Expressions;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client;

internal sealed class OfflineTable<T> : IOfflineTable<T>
{
    public OfflineTable(string tableName, DatasyncClient client)
    {
        TableName = tableName;
        ServiceClient = client;
    }

    public string TableName { get; }

    public DatasyncClient ServiceClient { get; }

    private AbstractOfflineStore Store => ServiceClient.Store;

    public ITableQuery<T> CreateQuery() => new TableQuery<T, T>(ReadAllAsync, item => item);

    private async Task<IReadOnlyList<T>> ReadAllAsync(CancellationToken cancellationToken)
    {
        var page = await Store.GetPageAsync(new QueryDescription(TableName), cancellationToken).ConfigureAwait(false);
        return page.Items.Select(item => ServiceClient.Serializer.Deserialize<T>(item)!).ToList();
    }

    public async Task<T?> GetItemAsync(string id, CancellationToken cancellationToken = default)
    {
        var item = await Store.GetItemAsync(TableName, id, cancellationToken).ConfigureAwait(false);
        return item == null ? default : ServiceClient.Serializer.Deserialize<T>(item);
    }

    public async Task InsertItemAsync(T item, CancellationToken cancellationToken = default)
    {
        var json = ToJson(item);
        var id = json.Value<string>("id");
        if (string.IsNullOrEmpty(id))
        {
            json["id"] = id = Guid.NewGuid().ToString("N");
        }

        await WriteAsync(async () =>
        {
            if (await Store.GetItemAsync(TableName, id, cancellationToken).ConfigureAwait(false) != null)
                throw new InvalidOperationException($"Item {id} is already in the offline table {TableName}");
            await Store.UpsertAsync(TableName, new[] { json }, false, cancellationToken).ConfigureAwait(false);
            await ServiceClient.Queue.EnqueueAsync(TableOperationKind.Insert, TableName, id, null, cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public async Task ReplaceItemAsync(T item, CancellationToken cancellationToken = default)
    {
        var json = ToJson(item);
        var id = RequireId(json);
        await WriteAsync(async () =>
        {
            if (await Store.GetItemAsync(TableName, id, cancellationToken).ConfigureAwait(false) == null)
                throw new InvalidOperationException($"Item {id} is not in the offline table {TableName}");
            await Store.UpsertAsync(TableName, new[] { json }, false, cancellationToken).ConfigureAwait(false);
            await ServiceClient.Queue.EnqueueAsync(TableOperationKind.Update, TableName, id, null, cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public async Task DeleteItemAsync(T item, CancellationToken cancellationToken = default)
    {
        var id = RequireId(ToJson(item));
        await WriteAsync(async () =>
        {
            var stored = await Store.GetItemAsync(TableName, id, cancellationToken).ConfigureAwait(false)
                         ?? throw new InvalidOperationException($"Item {id} is not in the offline table {TableName}");
            await Store.DeleteAsync(TableName, new[] { id }, cancellationToken).ConfigureAwait(false);
            await ServiceClient.Queue.EnqueueAsync(TableOperationKind.Delete, TableName, id, stored, cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// SQLite failures of a write reach callers as <see cref="OfflineStoreException"/>.
    /// </summary>
    private static async Task WriteAsync(Func<Task> write)
    {
        try
        {
            await write().ConfigureAwait(false);
        }
        catch (SQLiteException ex)
        {
            throw new OfflineStoreException($"The offline store refused the change: {ex.SqliteMessage}", ex);
        }
    }

    private JObject ToJson(T item)
        => ServiceClient.Serializer.Serialize(item) as JObject ?? throw new ArgumentException("A table item must serialize to a JSON object", nameof(item));

    private static string RequireId(JObject json)
    {
        var id = json.Value<string>("id");
        return string.IsNullOrEmpty(id) ? throw new ArgumentException("The item has no id") : id;
    }

    public ITableQuery<T> Where(Expression<Func<T, bool>> predicate) => CreateQuery().Where(predicate);

    public ITableQuery<U> Select<U>(Expression<Func<T, U>> selector) => CreateQuery().Select(selector);

    public ITableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector) => CreateQuery().OrderBy(keySelector);

    public ITableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => CreateQuery().OrderByDescending(keySelector);

    public ITableQuery<T> Skip(int count) => CreateQuery().Skip(count);

    public ITableQuery<T> Take(int count) => CreateQuery().Take(count);

    public IAsyncEnumerable<T> ToAsyncEnumerable() => CreateQuery().ToAsyncEnumerable();

    public IAsyncEnumerable<T> GetAsyncItems() => CreateQuery().ToAsyncEnumerable();

    public Task<List<T>> ToListAsync(CancellationToken cancellationToken = default) => CreateQuery().ToListAsync(cancellationToken);

    public Task<long> LongCountAsync(CancellationToken cancellationToken = default) => CreateQuery().LongCountAsync(cancellationToken);

    public Task<int> CountAsync(CancellationToken cancellationToken = default) => CreateQuery().CountAsync(cancellationToken);

    public Task PushItemsAsync(CancellationToken cancellationToken = default)
        => ServiceClient.PushTablesAsync(new[] { TableName }, null, cancellationToken);

    public Task PullItemsAsync(CancellationToken cancellationToken = default) => PullItemsAsync(null, cancellationToken);

    public Task PullItemsAsync(PullOptions? options, CancellationToken cancellationToken = default)
        => ServiceClient.PullTableAsync(TableName, options, cancellationToken);
}
