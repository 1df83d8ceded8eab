// Stand-in for Microsoft.Datasync.Client (not served): offline tables kept in a local store, pushed to and pulled from the service over HTTP.
using System.Globalization;
using System.Net;
using Microsoft.Datasync.Client.Http;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.Serialization;
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client;

public class DatasyncClient : IDisposable
{
    private readonly Dictionary<string, IOfflineTable> _tables = new();
    private ServiceHttpClient? _http;
    private bool _disposed;

    public DatasyncClient(Uri? endpoint, DatasyncClientOptions? options = null)
    {
        Endpoint = endpoint;
        ClientOptions = options ?? new DatasyncClientOptions();
        Serializer = new ServiceSerializer(ClientOptions.SerializerSettings);
    }

    public Uri? Endpoint { get; }

    public DatasyncClientOptions ClientOptions { get; }

    public ServiceSerializer Serializer { get; }

    /// <summary>
    /// Raised for each item pushed or stored by a pull.
    /// </summary>
    public event EventHandler<SynchronizationEventArgs>? SynchronizationProgress;

    internal AbstractOfflineStore Store
        => ClientOptions.OfflineStore ?? throw new InvalidOperationException("The client has no offline store");

    private OperationsQueue? _queue;

    internal OperationsQueue Queue => _queue ??= new OperationsQueue(Store);

    private ServiceHttpClient Http
        => _http ??= new ServiceHttpClient(Endpoint ?? throw new InvalidOperationException("The client has no service endpoint"), ClientOptions.HttpPipeline);

    /// <summary>
    /// The number of local changes waiting to be pushed; 0 once the client or its store is closed.
    /// </summary>
    public long PendingOperations
    {
        get
        {
            if (_disposed || ClientOptions.OfflineStore == null)
                return 0;
            try
            {
                return Queue.CountAsync().GetAwaiter().GetResult();
            }
            catch (ObjectDisposedException)
            {
                return 0;
            }
        }
    }

    public Task InitializeOfflineStoreAsync(CancellationToken cancellationToken = default)
        => Store.InitializeAsync(cancellationToken);

    public IOfflineTable<T> GetOfflineTable<T>(string? tableName = null)
    {
        tableName ??= DataTableAttribute.GetTableName(typeof(T));
        lock (_tables)
        {
            if (_tables.TryGetValue(tableName, out var table) && table is IOfflineTable<T> typed)
                return typed;
            var created = new OfflineTable<T>(tableName, this);
            _tables[tableName] = created;
            return created;
        }
    }

    /// <summary>
    /// Sends the queued changes of the named tables in the order they were made. An operation the
    /// service refuses stays queued and is reported in the <see cref="PushFailedException"/> thrown
    /// at the end; a network, sign-in or other failure stops the push at once.
    /// </summary>
    public async Task PushTablesAsync(IEnumerable<string> tableNames, PushOptions? options = null, CancellationToken cancellationToken = default)
    {
        var operations = await Queue.GetOperationsAsync(tableNames, cancellationToken).ConfigureAwait(false);
        var errors = new List<TableOperationError>();
        var status = PushStatus.Complete;
        Exception? failure = null;
        long processed = 0;
        Raise(SynchronizationEventType.PushStarted, null, null, 0, operations.Count, null);

        foreach (var operation in operations)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                status = PushStatus.CancelledByToken;
                break;
            }

            JObject? item;
            try
            {
                item = operation.Kind == TableOperationKind.Delete
                    ? operation.Item ?? new JObject { ["id"] = operation.ItemId }
                    : await Store.GetItemAsync(operation.TableName, operation.ItemId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                status = PushStatus.CancelledByOfflineStoreError;
                failure = ex;
                break;
            }

            if (item == null)
            {
                // The item has gone from its table since the change was queued.
                await Queue.DeleteOperationAsync(operation.Id, cancellationToken).ConfigureAwait(false);
                continue;
            }

            Raise(SynchronizationEventType.ItemWillBePushed, operation.TableName, operation.ItemId, processed, operations.Count, null);
            HttpResponseMessage response;
            try
            {
                response = await Http.SendOperationAsync(operation.Kind, operation.TableName, operation.ItemId, item, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                status = PushStatus.CancelledByNetworkError;
                failure = ex;
                break;
            }
            catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
            {
                status = PushStatus.CancelledByToken;
                failure = ex;
                break;
            }
            catch (Exception ex)
            {
                status = PushStatus.CancelledByException;
                failure = ex;
                break;
            }

            using (response)
            {
                var body = response.Content == null ? null : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                processed++;
                if (response.IsSuccessStatusCode)
                {
                    await Queue.DeleteOperationAsync(operation.Id, cancellationToken).ConfigureAwait(false);
                    // The service's copy carries its version and update time.
                    if (operation.Kind != TableOperationKind.Delete && ParseObject(body) is { } serverItem && serverItem.Value<string>("id") == operation.ItemId)
                    {
                        await Store.UpsertAsync(operation.TableName, new[] { serverItem }, true, cancellationToken).ConfigureAwait(false);
                    }

                    Raise(SynchronizationEventType.ItemWasPushed, operation.TableName, operation.ItemId, processed, operations.Count, true);
                    continue;
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    status = PushStatus.CancelledByAuthenticationError;
                    break;
                }

                await Queue.SetStateAsync(operation, TableOperationState.Failed, cancellationToken).ConfigureAwait(false);
                errors.Add(new TableOperationError(Queue, operation.Id, operation.Kind, operation.TableName, item, response.StatusCode, body));
                Raise(SynchronizationEventType.ItemWasPushed, operation.TableName, operation.ItemId, processed, operations.Count, false);
            }
        }

        if (status == PushStatus.Complete && errors.Count > 0)
        {
            status = PushStatus.Aborted;
        }

        Raise(SynchronizationEventType.PushFinished, null, null, processed, operations.Count, status == PushStatus.Complete);
        if (status != PushStatus.Complete)
        {
            throw new PushFailedException(new PushCompletionResult(errors, status), failure);
        }
    }

    /// <summary>
    /// Asks the service for the table's items changed since the newest one already pulled, pages
    /// through them and stores them; items deleted on the service are removed. Items with local
    /// changes still queued are left as they are.
    /// </summary>
    internal async Task PullTableAsync(string tableName, PullOptions? options, CancellationToken cancellationToken)
    {
        var deltaTokenId = "dt." + tableName + "." + (options?.QueryId ?? "inc_" + tableName);
        var deltaToken = await GetConfigAsync(deltaTokenId, cancellationToken).ConfigureAwait(false);
        var pageSize = options?.PageSize is > 0 ? options.PageSize : 100;

        var query = $"tables/{Uri.EscapeDataString(tableName)}?$orderby=updatedAt&$count=true&__includedeleted=true&$top={pageSize}";
        if (long.TryParse(deltaToken, out var since))
        {
            var sinceText = DateTimeOffset.FromUnixTimeMilliseconds(since).ToString(DatasyncIsoDateTimeConverter.Format, CultureInfo.InvariantCulture);
            query += "&$filter=" + Uri.EscapeDataString($"(updatedAt gt cast({sinceText},Edm.DateTimeOffset))");
        }

        var pending = (await Queue.GetOperationsAsync(new[] { tableName }, cancellationToken).ConfigureAwait(false))
            .Select(o => o.ItemId)
            .ToHashSet();
        long processed = 0;
        Raise(SynchronizationEventType.PullStarted, tableName, null, 0, 0, null);

        string? next = query;
        while (next != null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var response = await Http.GetAsync(next, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Pull of {tableName} failed with {(int)response.StatusCode} {response.ReasonPhrase}: {body}", null, response.StatusCode);
            }

            var token = ServiceSerializer.Parse(body);
            var items = (token as JArray ?? token?["items"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            next = token is JObject page ? page.Value<string>("nextLink") : null;
            long? newest = null;
            foreach (var item in items)
            {
                var id = item.Value<string>("id");
                if (id == null)
                    continue;

                if (item["updatedAt"] is JValue { Value: not null } updatedAt)
                {
                    var updated = updatedAt.Value is DateTimeOffset dto
                        ? dto
                        : DateTimeOffset.Parse(updatedAt.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                    newest = Math.Max(newest ?? long.MinValue, updated.ToUnixTimeMilliseconds());
                }

                if (pending.Contains(id))
                    continue;

                Raise(SynchronizationEventType.ItemWillBeStored, tableName, id, processed, items.Count, null);
                if (item.Value<bool?>("deleted") == true)
                    await Store.DeleteAsync(tableName, new[] { id }, cancellationToken).ConfigureAwait(false);
                else
                    await Store.UpsertAsync(tableName, new[] { item }, true, cancellationToken).ConfigureAwait(false);
                processed++;
                Raise(SynchronizationEventType.OperationCompleted, tableName, id, processed, items.Count, true);
            }

            if (newest != null)
            {
                await SetConfigAsync(deltaTokenId, newest.Value.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
            }
        }

        Raise(SynchronizationEventType.PullFinished, tableName, null, processed, processed, true);
    }

    private async Task<string?> GetConfigAsync(string id, CancellationToken cancellationToken)
        => (await Store.GetItemAsync(OfflineSQLiteStore.ConfigTable, id, cancellationToken).ConfigureAwait(false))?.Value<string>("value");

    private Task SetConfigAsync(string id, string value, CancellationToken cancellationToken)
        => Store.UpsertAsync(OfflineSQLiteStore.ConfigTable, new[] { new JObject { ["id"] = id, ["value"] = value } }, false, cancellationToken);

    private static JObject? ParseObject(string? body)
    {
        try
        {
            return ServiceSerializer.Parse(body) as JObject;
        }
        catch (Newtonsoft.Json.JsonException)
        {
            return null;
        }
    }

    private void Raise(SynchronizationEventType type, string? tableName, string? itemId, long processed, long queueLength, bool? successful)
        => SynchronizationProgress?.Invoke(this, new SynchronizationEventArgs
        {
            EventType = type,
            TableName = tableName,
            ItemId = itemId,
            ItemsProcessed = processed,
            QueueLength = queueLength,
            IsSuccessful = successful,
        });

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;
        _disposed = true;
        if (disposing)
        {
            _http?.Dispose();
            ClientOptions.OfflineStore?.Dispose();
        }
    }
}
