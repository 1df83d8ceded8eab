// Stand-in for Microsoft.Datasync.Client (not served): the queue of local changes waiting to be pushed, kept in the __operations table.
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client.Offline.Queue;

/// <summary>
/// One queued change. For inserts and updates the item is read from its table when pushed; a
/// delete keeps the removed item in <see cref="Item"/>.
/// </summary>
internal sealed record QueuedOperation(string Id, TableOperationKind Kind, TableOperationState State, string TableName, string ItemId,
    JObject? Item, long Sequence, long Version);

internal sealed class OperationsQueue
{
    private const string Table = SQLiteStore.OfflineSQLiteStore.OperationsTable;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public OperationsQueue(AbstractOfflineStore store)
    {
        Store = store;
    }

    public AbstractOfflineStore Store { get; }

    public async Task<IReadOnlyList<QueuedOperation>> GetOperationsAsync(IEnumerable<string>? tableNames, CancellationToken cancellationToken)
    {
        var tables = tableNames?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var query = new QueryDescription(Table)
        {
            Filter = tables == null ? null : row => tables.Contains(row.Value<string>("tableName") ?? string.Empty),
        };
        query.Ordering.Add(("sequence", false));
        var page = await Store.GetPageAsync(query, cancellationToken).ConfigureAwait(false);
        return page.Items.Select(ToOperation).ToList();
    }

    public async Task<long> CountAsync(CancellationToken cancellationToken = default)
        => (await GetOperationsAsync(null, cancellationToken).ConfigureAwait(false)).Count;

    /// <summary>
    /// Queues a change, merged with a change already queued for the same item.
    /// </summary>
    public async Task EnqueueAsync(TableOperationKind kind, string tableName, string itemId, JObject? deletedItem, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var operations = await GetOperationsAsync(new[] { tableName }, cancellationToken).ConfigureAwait(false);
            var existing = operations.FirstOrDefault(o => o.ItemId == itemId);
            if (existing == null)
            {
                var sequence = (await GetOperationsAsync(null, cancellationToken).ConfigureAwait(false)).Select(o => o.Sequence).DefaultIfEmpty(0).Max() + 1;
                await WriteAsync(new QueuedOperation(Guid.NewGuid().ToString("N"), kind, TableOperationState.Pending, tableName, itemId,
                    kind == TableOperationKind.Delete ? deletedItem : null, sequence, 1), cancellationToken).ConfigureAwait(false);
                return;
            }

            switch (existing.Kind, kind)
            {
                case (TableOperationKind.Insert, TableOperationKind.Update):
                case (TableOperationKind.Update, TableOperationKind.Update):
                    // The item is read from its table when pushed, so the queued change already covers this one.
                    await WriteAsync(existing with { State = TableOperationState.Pending, Version = existing.Version + 1 }, cancellationToken).ConfigureAwait(false);
                    break;
                case (TableOperationKind.Insert, TableOperationKind.Delete):
                    // The server never saw the item, so nothing needs to be sent.
                    await DeleteOperationAsync(existing.Id, cancellationToken).ConfigureAwait(false);
                    break;
                case (TableOperationKind.Update, TableOperationKind.Delete):
                    await WriteAsync(existing with { Kind = TableOperationKind.Delete, State = TableOperationState.Pending, Item = deletedItem, Version = existing.Version + 1 },
                        cancellationToken).ConfigureAwait(false);
                    break;
                case (TableOperationKind.Delete, TableOperationKind.Insert):
                    // Deleted and added again: the server copy is replaced.
                    await WriteAsync(existing with { Kind = TableOperationKind.Update, State = TableOperationState.Pending, Item = null, Version = existing.Version + 1 },
                        cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    throw new InvalidOperationException($"A {kind} of {tableName} item {itemId} cannot follow the queued {existing.Kind}");
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task DeleteOperationAsync(string operationId, CancellationToken cancellationToken)
        => Store.DeleteAsync(Table, new[] { operationId }, cancellationToken);

    public async Task SetStateAsync(QueuedOperation operation, TableOperationState state, CancellationToken cancellationToken)
        => await WriteAsync(operation with { State = state }, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Makes <paramref name="item"/> the item to push for the operation, and queues it again.
    /// </summary>
    public async Task UpdateOperationItemAsync(string operationId, TableOperationKind kind, string tableName, JObject item, CancellationToken cancellationToken)
    {
        var operation = (await GetOperationsAsync(new[] { tableName }, cancellationToken).ConfigureAwait(false)).FirstOrDefault(o => o.Id == operationId);
        if (kind != TableOperationKind.Delete)
        {
            await Store.UpsertAsync(tableName, new[] { item }, true, cancellationToken).ConfigureAwait(false);
        }

        if (operation != null)
        {
            await WriteAsync(operation with
            {
                State = TableOperationState.Pending,
                Item = kind == TableOperationKind.Delete ? item : null,
                Version = operation.Version + 1,
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    private Task WriteAsync(QueuedOperation operation, CancellationToken cancellationToken)
    {
        var row = new JObject
        {
            ["id"] = operation.Id,
            ["kind"] = (int)operation.Kind,
            ["state"] = (int)operation.State,
            ["tableName"] = operation.TableName,
            ["itemId"] = operation.ItemId,
            ["item"] = operation.Item?.ToString(Formatting.None),
            ["sequence"] = operation.Sequence,
            ["version"] = operation.Version,
        };
        return Store.UpsertAsync(Table, new[] { row }, false, cancellationToken);
    }

    private static QueuedOperation ToOperation(JObject row)
    {
        var itemText = row.Value<string>("item");
        return new QueuedOperation(
            row.Value<string>("id")!,
            (TableOperationKind)(row.Value<long?>("kind") ?? 0),
            (TableOperationState)(row.Value<long?>("state") ?? 0),
            row.Value<string>("tableName")!,
            row.Value<string>("itemId")!,
            string.IsNullOrEmpty(itemText) ? null : ServiceSerializer.Parse(itemText) as JObject,
            row.Value<long?>("sequence") ?? 0,
            row.Value<long?>("version") ?? 0);
    }
}
