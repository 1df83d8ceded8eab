using DorneBex.Core;
using DorneBex.Data.SQLite;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Helpers;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SQLite;
using SQLitePCL;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace DorneBex.DataSync;

/// <summary>
/// Wraps one SQLite file behind two access paths. The sqlite-net Connection handles typed access,
/// savepoints and custom functions. The offline store handles JSON queries.
/// </summary>
public class GenericSqliteConnection : ITransactionalStorage
{
    private readonly IGeospatialDataConverter _geospatialDataConverter;
    private readonly NonQueryExecutingOfflineSQLiteStore _store;
    private readonly SavepointHelper _savepointHelper;
    private TransactionArgs? _transactionArgs;

    public GenericSqliteConnection(
        LocalStorageInfo info,
        ILogger logger,
        IGeospatialDataConverter geospatialDataConverter)
    {
        _geospatialDataConverter = geospatialDataConverter;
        var filepath = info.Filepath;
        FilePath = filepath;

        var flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex;

        if (info.IsReadonly)
        {
            // This replaces the flags rather than adding to them. A read-only open drops Create
            // and FullMutex, so a missing file is not created.
            flags = SQLiteOpenFlags.ReadOnly;
            IsReadonly = true;
        }

        Connection = new SQLiteAsyncConnection(filepath, flags, storeDateTimeAsTicks: true);

        Logger = logger;

        var dbPath = DataStorage.FilepathToSqliteConnectionString(filepath);

        Logger.LogDebug("Connecting to database {DbPath}", dbPath);
        Store = _store = new NonQueryExecutingOfflineSQLiteStore(dbPath, logger);

        // Each outermost transaction opens a fresh savepoint with a generated name on this
        // connection.
        _savepointHelper = new SavepointHelper(
            async () =>
            {
                return await SavepointTransaction.Create(this);
            },
            logger
        );
    }

    public AsyncTableQuery<UintaEntityMetaData> EntityTable => Connection.Table<UintaEntityMetaData>();

    public string FilePath { get; }
    public bool IsReadonly { get; }
    public ILogger Logger { get; }

    protected internal SQLiteAsyncConnection Connection { get; }
    internal IGenericSqlite Store { get; }

    /// <summary>
    /// Immediately initializes the underlying SQLite file for use.
    /// </summary>
    public async Task Initialize()
    {
        var entityTable = await Connection.GetTableInfoAsync("uinta__entity");

        // uinta__entity is registered with the store only if the file already has that table.
        if (entityTable?.Count > 0)
        {
            _store.DefineTable<UintaEntityMetaData>(
                "uinta__entity",
                JsonSerializeHelper.MetaDataSerializerSettings
            );
        }

        // This is here because we're going to directly marry ISO Slate's use of
        // SQLite while still using MDOS's OfflineSQLiteStore. That class
        // checks if sqlite_master already is defined and not override it if it is.
        _store.DefineTable(
            "sqlite_master",
            new JObject
            {
                { "name", string.Empty },
            }
        );

        await _store.SoftInitialize();

        // SQL on Connection that uses NATSORT or the ST_ functions fails until Initialize has run.
        AddCustomUserFunctions();
    }

    /// <summary>
    /// Executes an immediate SQL statement
    /// </summary>
    /// <param name="sql">SQL statement</param>
    /// <param name="args">Arguments</param>
    public async Task ExecuteAsync(string sql, params object[] args)
    {
        // Only the statement text is logged; argument values are not.
        Logger.LogDebug("SQL: {Sql}", sql);
        await Connection!.ExecuteAsync(sql, args);
    }

    /// <summary>
    /// Execute a parameterized SQL query that returns the first value
    /// </summary>
    /// <typeparam name="T">The return type</typeparam>
    /// <param name="sql">The SQL query string</param>
    /// <param name="args">The parameter values</param>
    /// <returns></returns>
    public async Task<T?> ExecuteScalarAsync<T>(string sql, params object[] args)
    {
        Logger.LogDebug("SQL: {Sql}", sql);
        return await Connection!.ExecuteScalarAsync<T>(sql, args);
    }

    /// <summary>
    /// Begins or continues a transaction for atomic multi-record updates
    /// Can be called during a long-running process like downloading JSON
    /// because the transaction is freed through the SQLite locking mechanism
    /// on each call to Store.PushPendingOperations(). Can also be called
    /// serially as a simple mechanism to span atomicity over multiple
    /// independent transactions.
    /// </summary>
    /// <param name="transaction"></param>
    public async Task StartOrContinueTransaction(Func<Task> transaction)
    {
        // This overload ignores the shared TransactionArgs, so it cannot register continuations.
        await StartOrContinueTransaction(
            _ => transaction()
        );
    }

    /// <summary>
    /// Begins or continues a transaction for atomic multi-record updates
    /// Can be called during a long-running process like downloading JSON
    /// because the transaction is freed through the SQLite locking mechanism
    /// on each call to Store.PushPendingOperations(). Can also be called
    /// serially as a simple mechanism to span atomicity over multiple
    /// independent transactions.
    /// </summary>
    /// <param name="transaction"></param>
    public async Task StartOrContinueTransaction(Func<TransactionArgs, Task> transaction)
    {
        if (Connection == null)
        {
            throw new InvalidOperationException("Cannot start transaction. Database not initialized");
        }

        // The instance is created on first use and kept for the life of the connection. Every call
        // hands the same instance to its delegate.
        var transactionArgs = _transactionArgs ??= new TransactionArgs(this);

        var success = false;
        try
        {
            await DoInTransaction(async _ =>
            {
                await transaction(transactionArgs);
                // The delegate has no way to ask for a rollback. Only an exception leaves the
                // savepoint uncommitted.
                return TransactionCompletionBehavior.Commit;
            }, CancellationToken.None);

            success = true;
        }
        finally
        {
            // This runs whether or not the transaction committed. success stays false when the
            // delegate or the commit throws. Continuations run one at a time in registration
            // order; one that throws stops the rest and replaces any exception from the
            // transaction.
            await transactionArgs.ExecuteContinuations(success);
        }
    }

    /// <summary>
    /// Closes SQLite connections
    /// </summary>
    public async Task CloseAsync()
    {
        Logger.LogDebug("Closing generic SQL connections");

        await _store.CloseAsync().ConfigureAwait(false);

        await Connection!.CloseAsync();
    }

    /// <summary>
    /// Indicates whether or not there are any local pending transactions.
    /// </summary>
    public int PendingTransactions => _savepointHelper.PendingTransactions;

    /// <summary>
    /// Performs an action in a savepoint. If the result is not indicated as a COMMIT, the transaction
    /// is rolled back. Otherwise, the transaction is committed.
    /// </summary>
    /// <param name="action">The action to execute in the transaction. The returned value determines
    ///     whether to commit or rollback the transaction.
    /// </param>
    /// <param name="cancellationToken">
    ///     A <see cref="CancellationToken"/> that can be used to cancel the transaction.
    /// </param>
    public async ValueTask DoInTransaction(Func<CancellationToken, ValueTask<TransactionCompletionBehavior>> action, CancellationToken cancellationToken)
    {
        await _savepointHelper.DoInTransaction(async t =>
        {
            var commitResult = await action(t);
            // This maps the result to the helper's flag, which is true only for Commit.
            return commitResult == TransactionCompletionBehavior.Commit;
        }, cancellationToken);
    }

    /// <summary>
    /// Executes a query against the underlying SQLite database.
    /// </summary>
    /// <param name="table">Name of the table to query.</param>
    /// <param name="sqlStatement">SQL statement to execute.</param>
    /// <param name="parameters">Named parameters to bind to the SQL statement.</param>
    /// <param name="token">Cancellation token.</param>
    /// <returns>List of <see cref="JObject"/> results from the query.</returns>
    public async Task<IList<JObject>> ExecuteQueryAsync(string table, string sqlStatement, IDictionary<string, object> parameters, CancellationToken token)
    {
        Logger.LogDebug("SQL [{Table}]: {Sql}", table, sqlStatement);
        return await Store.ExecuteQueryAsync(table, sqlStatement, parameters, token);
    }

    public Task InsertOrReplaceAsync(object obj)
    {
        return Connection!.InsertOrReplaceAsync(obj);
    }

    public AsyncTableQuery<T> Table<T>() where T : new()
    {
        return Connection!.Table<T>();
    }

    public void DefineTable(string tableName, JObject definition)
    {
        _store.DefineTable(tableName, definition);
    }

    /// <summary>
    /// Currently, Mobile Databank OS and ISO Field are inconsistent in
    /// their use of SQLite. To remedy this, we need to add missing functions
    /// as ISO Field expects certain functions that MDOS doesn't (and the default
    /// SQLite build doesn't include) and MDOS also still relies on the default
    /// SQLite sorting when sorting null values while ISO Field relies on
    /// configuring SQLite to natural sorting.
    /// </summary>
    /// <returns></returns>
    private void AddCustomUserFunctions()
    {
        var connection = Connection!.GetConnection();

        // The connection lock is held while registering, so no statement can run on the handle
        // meanwhile.
        using var _ = connection.Lock();

        // The comparer is created once and captured by the collation. Ordering follows the culture
        // current when each comparison runs and ignores case.
        var natSortComparer = new NaturalSortComparer(StringComparison.CurrentCultureIgnoreCase);

        raw.sqlite3_create_collation(
            connection.Handle,
            "NATSORT",
            null,
            (_, s1, s2) => natSortComparer.Compare(s1, s2));

        raw.sqlite3_create_function(connection.Handle, "ST_IsEmpty", 1, raw.SQLITE_ANY, IntPtr.Zero, (ctx, _, args) =>
            {
                // Whitespace-only text also counts as empty and returns 1.
                var geo = raw.sqlite3_value_text(args[0]).utf8_to_string();
                raw.sqlite3_result_int(
                    ctx,
                    // null and empty are null geographies in ISO Field world
                    string.IsNullOrWhiteSpace(geo) ? 1 : 0
                );
            }
        );

        raw.sqlite3_create_function(connection.Handle, "ST_MinX", 1, raw.SQLITE_ANY, IntPtr.Zero, GetMinX);
        raw.sqlite3_create_function(connection.Handle, "ST_MaxX", 1, raw.SQLITE_ANY, IntPtr.Zero, GetMaxX);
        raw.sqlite3_create_function(connection.Handle, "ST_MinY", 1, raw.SQLITE_ANY, IntPtr.Zero, GetMinY);
        raw.sqlite3_create_function(connection.Handle, "ST_MaxY", 1, raw.SQLITE_ANY, IntPtr.Zero, GetMaxY);
    }

    private void GetMaxY(sqlite3_context ctx, object data, sqlite3_value[] args)
    {
        var converted = ConvertValue(args);

        // .Result blocks because SQLite callbacks are synchronous. Max over nullable values gives
        // null for an empty array or all-null bounds, which is reported as 0.0. That result cannot
        // be told apart from a real coordinate of 0.
        raw.sqlite3_result_double(ctx, converted.Result.Max(v => v.MaxY) ?? 0.0);
    }

    private void GetMinY(sqlite3_context ctx, object data, sqlite3_value[] args)
    {
        var converted = ConvertValue(args);

        raw.sqlite3_result_double(ctx, converted.Result.Min(v => v.MinY) ?? 0.0);
    }

    private void GetMaxX(sqlite3_context ctx, object data, sqlite3_value[] args)
    {
        var converted = ConvertValue(args);

        raw.sqlite3_result_double(ctx, converted.Result.Max(v => v.MaxX) ?? 0.0);
    }

    private void GetMinX(sqlite3_context ctx, object data, sqlite3_value[] args)
    {
        var converted = ConvertValue(args);

        raw.sqlite3_result_double(ctx, converted.Result.Min(v => v.MinX) ?? 0.0);
    }

    private Task<Model.TraitData.GeospatialValue[]> ConvertValue(IReadOnlyList<sqlite3_value> args)
    {
        // The argument is read as a blob whatever its storage class, and its bytes are copied
        // before conversion.
        var blob = raw.sqlite3_value_blob(args[0]);

        return _geospatialDataConverter.Convert(blob.ToArray(), null);
    }

    private sealed class SavepointTransaction : ISavepoint, IAsyncDisposable
    {
        private static long _transactionId;

        private readonly GenericSqliteConnection _connection;
        private readonly string _name;
        private int _nestedCount;
        private int _handled;

        /// <inheritdoc/>
        public string Name => _name;

        /// <summary>
        /// Creates a new instance of a sqlite savepoint transaction.
        /// </summary>
        /// <param name="name">The name of the transaction or savepoint.</param>
        private SavepointTransaction(GenericSqliteConnection connection, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(name));
            }

            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _name = name;
        }

        /// <inheritdoc />
        public async ValueTask Commit()
        {
            // Effectively, only one of Commit or Rollback can run.
            if (Interlocked.CompareExchange(ref _handled, 1, 0) == 1)
            {
                return;
            }

            // RELEASE of a nested savepoint only merges its work into the parent. Changes become
            // durable only when the outermost savepoint is released.
            await _connection.ExecuteAsync($"RELEASE {_name}");
        }

        /// <inheritdoc />
        public async ValueTask Rollback()
        {
            // Effectively, only one of Commit or Rollback can run.
            if (Interlocked.CompareExchange(ref _handled, 1, 0) == 1)
            {
                return;
            }

            // ROLLBACK TO undoes everything done since this savepoint, and RELEASE then takes it
            // off the stack. The Interlocked guard above makes it a no-op once Commit has run.
            await _connection.ExecuteAsync($"ROLLBACK TO {_name}");
            await _connection.ExecuteAsync($"RELEASE {_name}");
        }

        public async ValueTask DisposeAsync()
        {
            // Disposing without a prior Commit rolls the savepoint back. Disposing after Commit
            // does nothing.
            await Rollback();
        }

        /// <summary>
        /// Creates a new sqlite savepoint transaction.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="name">The optional name of the savepoint.</param>
        /// <returns>A <see cref="SavepointTransaction"/> for the transaction.</returns>
        public static async Task<SavepointTransaction> Create(GenericSqliteConnection connection, string? name = null)
        {
            // The counter is static, so generated names are unique across every connection in the
            // process, e.g. sp_1, sp_2. The name goes into SQL unquoted, so a caller-supplied name
            // must be a plain identifier.
            var savePointName = name ?? $"sp_{Interlocked.Increment(ref _transactionId)}";
            await connection.ExecuteAsync($"SAVEPOINT {savePointName}");
            return new SavepointTransaction(connection, savePointName);
        }

        /// <inheritdoc/>
        async ValueTask<ISavepoint> ISavepoint.CreateNestedSavepoint()
        {
            return await CreateNestedSavepoint();
        }

        public Task<SavepointTransaction> CreateNestedSavepoint()
        {
            // The counter is per parent, so nested names grow as a path: sp_3 gives sp_3_1,
            // sp_3_2, then sp_3_1_1.
            return Create(_connection, $"{_name}_{Interlocked.Increment(ref _nestedCount)}");
        }
    }

    /// <summary>
    /// Collects callbacks to run after a transaction, each receiving whether it committed.
    /// </summary>
    public class TransactionArgs
    {
        private readonly List<Func<bool, Task>> _continuations = new();

        public TransactionArgs(GenericSqliteConnection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// The connection the transaction runs on.
        /// </summary>
        public GenericSqliteConnection Connection { get; }

        public IReadOnlyList<Func<bool, Task>> Continuations => _continuations;

        /// <summary>
        /// Callbacks are kept in the order added, and duplicates run once per registration.
        /// </summary>
        public void ContinueWith(Func<bool, Task> continuation)
        {
            _continuations.Add(continuation);
        }

        public async Task ExecuteContinuations(bool result)
        {
            foreach (var continuation in Continuations)
            {
                await continuation(result).ConfigureAwait(false);
            }
        }
    }
}
