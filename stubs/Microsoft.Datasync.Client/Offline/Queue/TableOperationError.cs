// Stand-in for Microsoft.Datasync.Client (not served): queued operations and the errors the server gave for them.
using System.Net;
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client.Offline.Queue;

/// <summary>
/// Values as stored in the kind column of the operations table.
/// </summary>
public enum TableOperationKind
{
    Delete = 1,
    Insert = 2,
    Update = 3,
}

/// <summary>
/// Values as stored in the state column of the operations table.
/// </summary>
public enum TableOperationState
{
    Pending = 0,
    Attempted = 1,
    Failed = 2,
}

/// <summary>
/// An operation the server refused, with the item sent and what the server answered. The resolving
/// methods change the queued operation and the local item.
/// </summary>
public class TableOperationError
{
    private readonly OperationsQueue _queue;

    internal TableOperationError(OperationsQueue queue, string id, TableOperationKind operationKind, string tableName, JObject item,
        HttpStatusCode? status, string? rawResult)
    {
        _queue = queue;
        Id = id;
        OperationKind = operationKind;
        TableName = tableName;
        Item = item;
        Status = status;
        RawResult = rawResult;
        Result = Serialization.ServiceSerializer.Parse(rawResult) as JObject;
    }

    /// <summary>
    /// The id of the queued operation.
    /// </summary>
    internal string Id { get; }

    public TableOperationKind OperationKind { get; }

    public string TableName { get; }

    /// <summary>
    /// The item that was sent.
    /// </summary>
    public JObject Item { get; }

    public HttpStatusCode? Status { get; }

    /// <summary>
    /// The response body as text.
    /// </summary>
    public string? RawResult { get; }

    /// <summary>
    /// The response body when it is a JSON object, such as the server's copy of the item.
    /// </summary>
    public JObject? Result { get; }

    public bool Handled { get; set; }

    /// <summary>
    /// Drops the queued operation and removes the local item.
    /// </summary>
    public async Task CancelAndDiscardItemAsync(CancellationToken cancellationToken = default)
    {
        await _queue.DeleteOperationAsync(Id, cancellationToken).ConfigureAwait(false);
        var itemId = Item.Value<string>("id");
        if (itemId != null)
            await _queue.Store.DeleteAsync(TableName, new[] { itemId }, cancellationToken).ConfigureAwait(false);
        Handled = true;
    }

    /// <summary>
    /// Drops the queued operation and keeps <paramref name="item"/> (usually the server's copy) locally.
    /// </summary>
    public async Task CancelAndUpdateItemAsync(JObject item, CancellationToken cancellationToken = default)
    {
        await _queue.DeleteOperationAsync(Id, cancellationToken).ConfigureAwait(false);
        await _queue.Store.UpsertAsync(TableName, new[] { item }, true, cancellationToken).ConfigureAwait(false);
        Handled = true;
    }

    /// <summary>
    /// Keeps the operation queued with <paramref name="item"/> as the item to send next time.
    /// </summary>
    public async Task UpdateOperationAsync(JObject item, CancellationToken cancellationToken = default)
    {
        await _queue.UpdateOperationItemAsync(Id, OperationKind, TableName, item, cancellationToken).ConfigureAwait(false);
        Handled = true;
    }

    public override string ToString()
        => $"{OperationKind} {TableName} {Item.Value<string>("id")} failed with {Status}: {RawResult}";
}
