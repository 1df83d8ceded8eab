// Stand-in for Microsoft.Datasync.Client (not served): the contract of a local store of offline tables.
using System.Reflection;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.Serialization;
using Microsoft.Datasync.Client.Table;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Datasync.Client.Offline;

/// <summary>
/// A store of tables of JSON items. Tables are defined first; <see cref="InitializeAsync"/> then makes them.
/// </summary>
public abstract class AbstractOfflineStore : IDisposable
{
    private readonly SemaphoreSlim _initializeLock = new(1, 1);

    public ILogger Logger { get; set; } = NullLogger.Instance;

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Makes the defined tables; later calls do nothing.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _initializeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!IsInitialized)
            {
                await InitializeOfflineStoreAsync(cancellationToken).ConfigureAwait(false);
                IsInitialized = true;
            }
        }
        finally
        {
            _initializeLock.Release();
        }
    }

    protected abstract Task InitializeOfflineStoreAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Defines a table by a sample item: each property is a column, typed by the sample's value.
    /// </summary>
    public abstract void DefineTable(string tableName, JObject definition);

    /// <summary>
    /// Defines the table of <typeparamref name="T"/>, named by its <see cref="DataTableAttribute"/>.
    /// </summary>
    public void DefineTable<T>(DatasyncSerializerSettings? settings = null)
        => DefineTable<T>(DataTableAttribute.GetTableName(typeof(T)), settings);

    /// <summary>
    /// Defines a table with a column for each property <paramref name="settings"/> serializes on <typeparamref name="T"/>.
    /// </summary>
    public void DefineTable<T>(string tableName, JsonSerializerSettings? settings = null)
    {
        var resolver = (settings ?? new DatasyncSerializerSettings()).ContractResolver ?? new DatasyncContractResolver();
        if (resolver.ResolveContract(typeof(T)) is not JsonObjectContract contract)
        {
            throw new InvalidOperationException($"{typeof(T)} cannot be stored as a table item");
        }

        var definition = new JObject { ["id"] = string.Empty };
        foreach (var property in contract.Properties.Where(p => !p.Ignored && p.Readable && p.PropertyName != null))
        {
            definition[property.PropertyName!] = SampleValue(property.PropertyType ?? typeof(object));
        }

        DefineTable(tableName, definition);
    }

    private static JToken SampleValue(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string) || type == typeof(Guid) || type == typeof(Uri) || type == typeof(char))
            return string.Empty;
        if (type == typeof(bool))
            return true;
        if (type.IsEnum || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
            || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte))
            return 0L;
        if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            return 0.0;
        if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
            return new JValue(DateTimeOffset.UnixEpoch);
        if (type == typeof(byte[]))
            return new JValue(Array.Empty<byte>());
        if (type != typeof(object) && typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
            return new JArray();
        return new JObject();
    }

    public abstract Task<JObject> GetItemAsync(string tableName, string id, CancellationToken cancellationToken = default);

    public abstract Task<Page<JObject>> GetPageAsync(QueryDescription query, CancellationToken cancellationToken = default);

    public abstract Task<IList<string>> GetTablesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts or updates items by id. Columns the table lacks are dropped when <paramref name="ignoreMissingColumns"/>
    /// is set and refused otherwise.
    /// </summary>
    public abstract Task UpsertAsync(string tableName, IEnumerable<JObject> items, bool ignoreMissingColumns, CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts or updates items as a pull does, dropping columns the table lacks; when
    /// <see cref="PullOptions.PushOperationQueue"/> is set each item also gets an update queued for push.
    /// </summary>
    public async Task UpsertAsync(string tableName, IEnumerable<JObject> items, PullOptions options, CancellationToken cancellationToken = default)
    {
        var list = items.ToList();
        await UpsertAsync(tableName, list, true, cancellationToken).ConfigureAwait(false);
        if (!options.PushOperationQueue)
            return;

        var queue = new Queue.OperationsQueue(this);
        foreach (var id in list.Select(item => item.Value<string>("id")).OfType<string>())
        {
            await queue.EnqueueAsync(Queue.TableOperationKind.Update, tableName, id, null, cancellationToken).ConfigureAwait(false);
        }
    }

    public abstract Task DeleteAsync(QueryDescription query, CancellationToken cancellationToken = default);

    public abstract Task DeleteAsync(string tableName, IEnumerable<string> ids, CancellationToken cancellationToken = default);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
