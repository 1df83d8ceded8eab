// Stand-in for Microsoft.Datasync.Client.SQLiteStore (not served): offline tables kept in one SQLite file through SQLitePCL.raw.
using System.Globalization;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.Serialization;
using Microsoft.Datasync.Client.Table;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLitePCL;

namespace Microsoft.Datasync.Client.SQLiteStore;

/// <summary>
/// Keeps offline tables in a SQLite database on one connection, so savepoints and transactions
/// begun through any call span every later call until they end. Column types follow each table's
/// definition: BOOLEAN, INTEGER, FLOAT, DATETIME (ISO 8601 text), TEXT, BLOB and JSON (text).
/// </summary>
public class OfflineSQLiteStore : AbstractOfflineStore
{
    internal const string OperationsTable = "__operations";
    internal const string ErrorsTable = "__errors";
    internal const string ConfigTable = "__config";

    private static readonly Dictionary<string, JObject> SystemTables = new()
    {
        [OperationsTable] = new JObject
        {
            ["id"] = string.Empty, ["kind"] = 0L, ["state"] = 0L, ["tableName"] = string.Empty, ["itemId"] = string.Empty,
            ["item"] = string.Empty, ["sequence"] = 0L, ["version"] = 0L,
        },
        [ErrorsTable] = new JObject
        {
            ["id"] = string.Empty, ["httpStatus"] = 0L, ["operationVersion"] = 0L, ["operationKind"] = 0L, ["tableName"] = string.Empty,
            ["item"] = string.Empty, ["rawResult"] = string.Empty,
        },
        [ConfigTable] = new JObject { ["id"] = string.Empty, ["value"] = string.Empty },
    };

    private readonly object _connectionLock = new();
    private readonly Dictionary<string, Dictionary<string, string>> _definitions = new(StringComparer.OrdinalIgnoreCase);
    private sqlite3? _connection;

    static OfflineSQLiteStore()
    {
        Batteries_V2.Init();
    }

    /// <summary>
    /// Opens the database: a file path, or a "file:" URI such as "file:///data/project.db?mode=rwc".
    /// </summary>
    public OfflineSQLiteStore(string connectionString, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        Logger = logger ?? NullLogger.Instance;
        ConnectionString = connectionString;

        var flags = raw.SQLITE_OPEN_FULLMUTEX;
        if (connectionString.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            flags |= raw.SQLITE_OPEN_URI;
            // A mode in the URI decides read-only or read-write; these flags are its upper limit.
            flags |= raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE;
        }
        else
        {
            flags |= raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE;
        }

        var rc = raw.sqlite3_open_v2(connectionString, out var db, flags, null);
        if (rc != raw.SQLITE_OK)
        {
            var message = db != null ? raw.sqlite3_errmsg(db).utf8_to_string() : "unable to open database";
            db?.Dispose();
            throw new SQLiteException(rc, message);
        }

        _connection = db;
        foreach (var (name, definition) in SystemTables)
        {
            DefineTable(name, definition);
        }
    }

    public string ConnectionString { get; }

    /// <summary>
    /// The open connection; throws once the store is disposed.
    /// </summary>
    protected sqlite3 DbConnection => _connection ?? throw new ObjectDisposedException(nameof(OfflineSQLiteStore));

    public override void DefineTable(string tableName, JObject definition)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);
        var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in definition.Properties())
        {
            columns[property.Name] = ColumnType(property.Value);
        }

        columns.TryAdd("id", "TEXT");
        lock (_definitions)
        {
            _definitions[tableName] = columns;
        }
    }

    private static string ColumnType(JToken sample) => sample.Type switch
    {
        JTokenType.Boolean => "BOOLEAN",
        JTokenType.Integer => "INTEGER",
        JTokenType.Float => "FLOAT",
        JTokenType.Date => "DATETIME",
        JTokenType.Bytes => "BLOB",
        JTokenType.Object or JTokenType.Array => "JSON",
        _ => "TEXT",
    };

    protected override Task InitializeOfflineStoreAsync(CancellationToken cancellationToken)
    {
        List<KeyValuePair<string, Dictionary<string, string>>> tables;
        lock (_definitions)
        {
            tables = _definitions.ToList();
        }

        foreach (var (tableName, columns) in tables)
        {
            // SQLite's own tables exist already and cannot be made.
            if (tableName.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase))
                continue;

            var existing = Execute($"PRAGMA table_info({Quote(tableName)})", null)
                .Select(row => row.Value<string>("name")!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (existing.Count == 0)
            {
                var columnSql = columns.Select(c => c.Key.Equals("id", StringComparison.OrdinalIgnoreCase)
                    ? $"{Quote(c.Key)} TEXT PRIMARY KEY"
                    : $"{Quote(c.Key)} {c.Value}");
                Execute($"CREATE TABLE IF NOT EXISTS {Quote(tableName)} ({string.Join(", ", columnSql)})", null);
            }
            else
            {
                foreach (var (column, type) in columns.Where(c => !existing.Contains(c.Key)))
                {
                    Execute($"ALTER TABLE {Quote(tableName)} ADD COLUMN {Quote(column)} {type}", null);
                }
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs SQL and reads its rows, typing the columns by the definition of <paramref name="tableName"/>.
    /// </summary>
    public Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sqlStatement, IDictionary<string, object>? parameters = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Execute(sqlStatement, parameters, GetDefinition(tableName)));
    }

    /// <summary>
    /// Runs SQL and reads its rows, typing the columns named in <paramref name="definition"/>.
    /// </summary>
    public Task<IList<JObject>> ExecuteQueryAsync(JObject definition, string sqlStatement, IDictionary<string, object>? parameters = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var columns = definition.Properties().ToDictionary(p => p.Name, p => ColumnType(p.Value), StringComparer.OrdinalIgnoreCase);
        return Task.FromResult(Execute(sqlStatement, parameters, columns));
    }

    /// <summary>
    /// Runs SQL whose rows, if any, are not wanted.
    /// </summary>
    protected void ExecuteNonQueryInternal(string sqlStatement, IDictionary<string, object>? parameters)
        => Execute(sqlStatement, parameters);

    public override Task<JObject> GetItemAsync(string tableName, string id, CancellationToken cancellationToken = default)
    {
        var rows = Execute($"SELECT * FROM {Quote(tableName)} WHERE [id] = @id", new Dictionary<string, object> { ["@id"] = id }, GetDefinition(tableName));
        return Task.FromResult(rows.FirstOrDefault()!);
    }

    public override Task<Page<JObject>> GetPageAsync(QueryDescription query, CancellationToken cancellationToken = default)
    {
        // This stub reads every row of the table and then runs the query's filter, ordering,
        // paging and selection in memory through QueryDescription.Apply. The library's SQLite
        // store instead turns the query into a SQL statement and lets SQLite do that work.
        var rows = Execute($"SELECT * FROM {Quote(query.TableName)}", null, GetDefinition(query.TableName));
        return Task.FromResult(query.Apply(rows));
    }

    public override Task<IList<string>> GetTablesAsync(CancellationToken cancellationToken = default)
    {
        IList<string> tables = Execute("SELECT name FROM sqlite_master WHERE type = 'table'", null)
            .Select(row => row.Value<string>("name")!)
            .ToList();
        return Task.FromResult(tables);
    }

    public override Task UpsertAsync(string tableName, IEnumerable<JObject> items, bool ignoreMissingColumns, CancellationToken cancellationToken = default)
    {
        var definition = GetDefinition(tableName)
                         ?? throw new OfflineStoreException($"Table {tableName} is not defined");
        var tableColumns = Execute($"PRAGMA table_info({Quote(tableName)})", null)
            .Select(row => row.Value<string>("name")!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (tableColumns.Count == 0)
        {
            throw new OfflineStoreException($"Table {tableName} does not exist");
        }

        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var values = new Dictionary<string, object>();
            foreach (var property in item.Properties())
            {
                if (!tableColumns.Contains(property.Name))
                {
                    if (ignoreMissingColumns)
                        continue;
                    throw new OfflineStoreException($"Column {property.Name} is not in table {tableName}");
                }

                definition.TryGetValue(property.Name, out var columnType);
                values[property.Name] = ToColumnValue(property.Value, columnType)!;
            }

            if (!values.ContainsKey("id"))
            {
                throw new OfflineStoreException($"An item of {tableName} has no id");
            }

            var names = values.Keys.ToList();
            var sql = $"INSERT INTO {Quote(tableName)} ({string.Join(", ", names.Select(Quote))}) " +
                      $"VALUES ({string.Join(", ", names.Select((_, i) => "@p" + i))})";
            var updates = names.Where(n => !n.Equals("id", StringComparison.OrdinalIgnoreCase)).ToList();
            sql += updates.Count == 0
                ? " ON CONFLICT([id]) DO NOTHING"
                : $" ON CONFLICT([id]) DO UPDATE SET {string.Join(", ", updates.Select(n => $"{Quote(n)} = excluded.{Quote(n)}"))}";
            Execute(sql, names.Select((n, i) => (Name: "@p" + i, Value: values[n])).ToDictionary(p => p.Name, p => p.Value));
        }

        return Task.CompletedTask;
    }

    public override async Task DeleteAsync(QueryDescription query, CancellationToken cancellationToken = default)
    {
        var page = await GetPageAsync(query, cancellationToken).ConfigureAwait(false);
        var ids = page.Items.Select(item => item.Value<string>("id")).OfType<string>().ToList();
        await DeleteAsync(query.TableName, ids, cancellationToken).ConfigureAwait(false);
    }

    public override Task DeleteAsync(string tableName, IEnumerable<string> ids, CancellationToken cancellationToken = default)
    {
        foreach (var id in ids)
        {
            Execute($"DELETE FROM {Quote(tableName)} WHERE [id] = @id", new Dictionary<string, object> { ["@id"] = id });
        }

        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        lock (_connectionLock)
        {
            _connection?.Dispose();
            _connection = null;
        }

        base.Dispose(disposing);
    }

    private Dictionary<string, string>? GetDefinition(string? tableName)
    {
        if (tableName == null)
            return null;
        lock (_definitions)
        {
            return _definitions.TryGetValue(tableName, out var columns) ? columns : null;
        }
    }

    private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Turns a JSON value into what is bound for a column of the given type.
    /// </summary>
    private static object? ToColumnValue(JToken token, string? columnType)
    {
        switch (token.Type)
        {
            case JTokenType.Null:
            case JTokenType.Undefined:
                return null;
            case JTokenType.Object:
            case JTokenType.Array:
                return token.ToString(Formatting.None);
            case JTokenType.Boolean:
                return token.Value<bool>() ? 1L : 0L;
            case JTokenType.Integer:
                return token.Value<long>();
            case JTokenType.Float:
                return token.Value<double>();
            case JTokenType.Bytes:
                return token.Value<byte[]>();
            case JTokenType.Date:
                var value = ((JValue)token).Value;
                var date = value is DateTimeOffset dto ? dto : new DateTimeOffset((DateTime)value!);
                return date.ToUniversalTime().ToString(DatasyncIsoDateTimeConverter.Format, CultureInfo.InvariantCulture);
            default:
                var text = token.ToString();
                if (columnType == "BLOB")
                {
                    try
                    {
                        return Convert.FromBase64String(text);
                    }
                    catch (FormatException)
                    {
                        return text;
                    }
                }

                return text;
        }
    }

    /// <summary>
    /// Turns a column value back into JSON by the column's declared type.
    /// </summary>
    private static JToken FromColumnValue(object? value, string? columnType)
    {
        if (value == null)
            return JValue.CreateNull();

        switch (columnType)
        {
            case "BOOLEAN" when value is long l:
                return new JValue(l != 0);
            case "BOOLEAN" when value is string s && bool.TryParse(s, out var b):
                return new JValue(b);
            case "DATETIME" when value is string s &&
                                 DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date):
                return new JValue(date);
            case "JSON" when value is string s && (s.StartsWith('{') || s.StartsWith('[')):
                try
                {
                    return ServiceSerializer.Parse(s)!;
                }
                catch (JsonException)
                {
                    return new JValue(s);
                }
        }

        return value switch
        {
            byte[] bytes => new JValue(bytes),
            _ => new JValue(value),
        };
    }

    private IList<JObject> Execute(string sql, IDictionary<string, object>? parameters, Dictionary<string, string>? definition = null)
    {
        var rows = new List<JObject>();
        lock (_connectionLock)
        {
            var db = DbConnection;
            var remaining = sql;
            while (!string.IsNullOrWhiteSpace(remaining))
            {
                var rc = raw.sqlite3_prepare_v2(db, remaining, out var statement, out var tail);
                if (rc != raw.SQLITE_OK)
                {
                    throw new SQLiteException(rc, raw.sqlite3_errmsg(db).utf8_to_string(), remaining);
                }

                using (statement)
                {
                    if (statement == null || statement.IsInvalid)
                    {
                        // Only whitespace or a comment was left.
                        break;
                    }

                    Bind(statement, parameters);
                    while (true)
                    {
                        rc = raw.sqlite3_step(statement);
                        if (rc == raw.SQLITE_DONE)
                            break;
                        if (rc != raw.SQLITE_ROW)
                        {
                            throw new SQLiteException(rc, raw.sqlite3_errmsg(db).utf8_to_string(), remaining);
                        }

                        rows.Add(ReadRow(statement, definition));
                    }
                }

                remaining = tail;
            }
        }

        return rows;
    }

    private static void Bind(sqlite3_stmt statement, IDictionary<string, object>? parameters)
    {
        if (parameters == null)
            return;

        foreach (var (name, value) in parameters)
        {
            var index = raw.sqlite3_bind_parameter_index(statement, name);
            if (index == 0 && name.Length > 0 && name[0] is not ('@' or '$' or ':'))
            {
                index = raw.sqlite3_bind_parameter_index(statement, "@" + name);
            }

            if (index == 0)
                continue;

            switch (value)
            {
                case null:
                case DBNull:
                    raw.sqlite3_bind_null(statement, index);
                    break;
                case JToken token:
                    BindValue(statement, index, ToColumnValue(token, null));
                    break;
                default:
                    BindValue(statement, index, value);
                    break;
            }
        }
    }

    private static void BindValue(sqlite3_stmt statement, int index, object? value)
    {
        switch (value)
        {
            case null:
                raw.sqlite3_bind_null(statement, index);
                break;
            case string s:
                raw.sqlite3_bind_text(statement, index, s);
                break;
            case bool b:
                raw.sqlite3_bind_int64(statement, index, b ? 1 : 0);
                break;
            case byte[] bytes:
                raw.sqlite3_bind_blob(statement, index, bytes);
                break;
            case double or float or decimal:
                raw.sqlite3_bind_double(statement, index, Convert.ToDouble(value, CultureInfo.InvariantCulture));
                break;
            case Enum e:
                raw.sqlite3_bind_int64(statement, index, Convert.ToInt64(e, CultureInfo.InvariantCulture));
                break;
            case sbyte or byte or short or ushort or int or uint or long or ulong:
                raw.sqlite3_bind_int64(statement, index, Convert.ToInt64(value, CultureInfo.InvariantCulture));
                break;
            case DateTimeOffset dto:
                raw.sqlite3_bind_text(statement, index, dto.ToUniversalTime().ToString(DatasyncIsoDateTimeConverter.Format, CultureInfo.InvariantCulture));
                break;
            case DateTime dt:
                raw.sqlite3_bind_text(statement, index, dt.ToUniversalTime().ToString(DatasyncIsoDateTimeConverter.Format, CultureInfo.InvariantCulture));
                break;
            default:
                raw.sqlite3_bind_text(statement, index, Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
        }
    }

    private static JObject ReadRow(sqlite3_stmt statement, Dictionary<string, string>? definition)
    {
        var row = new JObject();
        var count = raw.sqlite3_column_count(statement);
        for (var i = 0; i < count; i++)
        {
            var name = raw.sqlite3_column_name(statement, i).utf8_to_string();
            object? value = raw.sqlite3_column_type(statement, i) switch
            {
                raw.SQLITE_INTEGER => raw.sqlite3_column_int64(statement, i),
                raw.SQLITE_FLOAT => raw.sqlite3_column_double(statement, i),
                raw.SQLITE_TEXT => raw.sqlite3_column_text(statement, i).utf8_to_string(),
                raw.SQLITE_BLOB => raw.sqlite3_column_blob(statement, i).ToArray(),
                _ => null,
            };
            string? columnType = null;
            definition?.TryGetValue(name, out columnType);
            row[name] = FromColumnValue(value, columnType);
        }

        return row;
    }
}
