/*
 * Base for SQLite-backed databases. The constructor checks the path, OpenConnectionPool builds a
 * per-thread pool with pooling and foreign keys switched on, and the command helpers hand out
 * commands on the calling thread's connection. Helpers that go through GetCommand throw
 * InvalidOperationException until the pool is open. Key-value tables are likewise kept per thread,
 * in a map guarded by its own lock and torn down in Dispose. Schema loading works with or without
 * an open pool, opening a one-off connection when needed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using DorneBex.Data;

namespace DorneBex.Data.SQLite
{
    public abstract class SQLiteDatabase : Database
    {
        private readonly object _keyValueGate = new();
        /// <summary>
        /// Maps a managed thread id to that thread's key-value table. Dispose sets it to null, and
        /// that is how KeyValueStore knows to return null.
        /// </summary>
        private Dictionary<int, SQLiteKeyValueTable>? _keyValueTables;
        
        protected SQLiteDatabase(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            // The in-memory name is the only value let through without a file on disk. Any other
            // path must already exist, so new files have to be created before construction.
            const string memoryOnlyPath = ":memory:";

            if (!Equals(fileName, memoryOnlyPath) && !File.Exists(fileName))
            {
                throw new ArgumentException("The specified project file does not exist.", nameof(fileName));
            }

            FileName = fileName;

            _keyValueTables = new Dictionary<int, SQLiteKeyValueTable>();
        }

        protected override void Dispose(bool disposing)
        {
            // base.Dispose runs first. The key-value tables are then disposed and the map dropped
            // under the same lock that KeyValueStore takes.
            base.Dispose(disposing);

            if (disposing)
            {
                lock (_keyValueGate)
                {
                    if (_keyValueTables is not null)
                    {
                        foreach (var keyValueTable in _keyValueTables.Values)
                        {
                            keyValueTable.Dispose();
                        }

                        _keyValueTables.Clear();
                        _keyValueTables = null;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a key value store.  The key value store isn't created until the database is opened, so this can return null.
        /// </summary>
        public override IKeyValueStore? KeyValueStore
        {
            get
            {
                lock (_keyValueGate)
                {
                    // In this getter null comes only after Dispose. Otherwise the calling thread
                    // gets its own table object, made on first access with the table name
                    // "KeyValueStore" and reused for later calls from that thread.
                    if (_keyValueTables is null)
                    {
                        return null;
                    }

                    var threadId = Thread.CurrentThread.ManagedThreadId;
                    IKeyValueStore result;

                    if (!_keyValueTables.ContainsKey(threadId))
                    {
                        var connection = new SQLiteKeyValueTable("KeyValueStore", this);
                        _keyValueTables.Add(threadId, connection);
                        result = connection;
                    }
                    else
                    {
                        result = _keyValueTables[threadId];
                    }

                    return result;
                }
            }
        }

        public SQLiteConnectionPool? ConnectionPool { get; private set; }

        /// <summary>
        /// Gets the path to the database.
        /// </summary>
        public string FileName { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether the connection pool is open.
        /// </summary>
        public bool IsConnectionPoolOpen => ConnectionPool is { IsDisposed: false };

        /// <summary>
        /// Vacuum the database.
        /// </summary>
        public override void Compact()
            => Vacuum();

        /// <summary>
        /// Always rejected; transactions go through the overload that passes the SQLiteTransaction
        /// to the action.
        /// </summary>
        public override void ExecuteInTransaction(Action action)
            => throw new NotSupportedException();

        public void ExecuteInTransaction(Action<SQLiteTransaction> action)
        {
            // The transaction runs on the calling thread's pooled connection at ReadCommitted, so
            // the action's commands belong to it only if they use that same thread's connection.
            using var t = ConnectionPool!.Connection.BeginTransaction(IsolationLevel.ReadCommitted);

            try
            {
                action(t);
                t.Commit();
            }
            catch (Exception)
            {
                // Any exception from the action or from Commit causes a rollback and is rethrown
                // unchanged. The using then disposes the transaction.
                t.Rollback();
                throw;
            }
        }

        protected virtual void VerifyTables()
        {
        }

        public override bool HasTable(string tableName)
        {
            using var command = GetTextCommand();
            // The name is bound as a parameter, not spliced into the SQL. The result is true when
            // at least one table row in sqlite_master matches it.
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @tableName;";
            command.Parameters.AddWithValue("@tableName", tableName);

            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Loads SQL commands from a list of SQL strings.
        /// </summary>
        public override void LoadSchema(IList<string> schemaSqlQueries)
        {
            // A null or empty list is a no-op, so no connection is opened.
            if (schemaSqlQueries is null || schemaSqlQueries.Count == 0)
            {
                return;
            }

            if (IsConnectionPoolOpen && ConnectionPool!.Connection is not null)
            {
                var connection = ConnectionPool.Connection;
                LoadSchema(connection, schemaSqlQueries);
            }
            else
            {
                // We don't have an instantiated database object at this point, so we unfortunately can't
                // use our normal connection pool mechanism here.  As such, we're going to open
                // the database on this thread specifically.
                var connectionSb = new SQLiteConnectionStringBuilder
                {
                    DataSource = FileName
                };

                // The one-off connection carries only the data source, without the pooling and
                // foreign key settings of OpenConnectionPool, and is disposed when this method
                // returns.
                using var connection = new SQLiteConnection(connectionSb.ToString());
                connection.Open();
                LoadSchema(connection, schemaSqlQueries);
            }
        }

        /// <summary>
        /// Closes the connection pool.
        /// </summary>
        public void CloseConnectionPool()
        {
            if (ConnectionPool != null)
            {
                ConnectionPool.Dispose();
                ConnectionPool = null;
                // Also empties System.Data.SQLite's own pools, since connections from
                // OpenConnectionPool are opened with Pooling on.
                SQLiteConnection.ClearAllPools();
            }
        }

        public SQLiteCommand GetCommand()
        {
            ThrowIfNotOpen();
            // The command is bound to the calling thread's connection. The caller owns it and
            // should dispose it.
            return ConnectionPool!.Connection.CreateCommand();
        }

        public SQLiteDataReader GetReaderForSqlCommand(SQLiteCommand command)
            => command.ExecuteReader();

        public SQLiteCommand GetTableDirectCommand()
        {
            var result = GetCommand();
            result.CommandType = CommandType.TableDirect;

            return result;
        }

        public SQLiteCommand GetTextCommand()
        {
            var result = GetCommand();
            result.CommandType = CommandType.Text;

            return result;
        }

        protected override void OpenDatabase()
        {
            OpenConnectionPool();
        }

        protected override void CloseDatabase()
        {
            CloseConnectionPool();
        }

        /// <summary>
        /// Opens the database connection pool.  If it is already open, returns immediately.
        /// </summary>
        protected void OpenConnectionPool()
        {
            var connectionSb = new SQLiteConnectionStringBuilder
            {
                DataSource = FileName,
                Pooling = true,
                ForeignKeys = true
            };

            OpenConnectionPool(connectionSb);
            // VerifyTables runs on every call, including when the overload below returns early
            // because the pool is already open.
            VerifyTables();
        }

        /// <summary>
        /// Opens the database connection pool.  If it is already open, returns immediately.
        /// </summary>
        /// <param name="builder">The SQLite connection string builder.</param>
        public virtual void OpenConnectionPool(SQLiteConnectionStringBuilder builder)
        {
            // When the pool is already open the builder is ignored entirely, so changed settings
            // take effect only after CloseConnectionPool.
            if (IsConnectionPoolOpen)
            {
                return;
            }

            // DataSource is always overwritten with FileName, which mutates the caller's builder
            // and keeps a builder from pointing the pool at another file.
            builder.DataSource = FileName;
            ConnectionPool = GetConnectionPool(builder);
        }

        /// <summary>
        /// Factory hook that lets subclasses return their own pool type, for example one that
        /// overrides LoadExtensions.
        /// </summary>
        protected virtual SQLiteConnectionPool GetConnectionPool(SQLiteConnectionStringBuilder builder)
            => new(builder.ToString());

        private void LoadSchema(SQLiteConnection connection, IEnumerable<string> schemaSqlQueries)
        {
            foreach (var item in schemaSqlQueries)
            {
                // Each entry is trimmed and blank entries are skipped. The rest run as one command
                // each, in list order, with no enclosing transaction. A failing entry therefore
                // leaves earlier ones applied and stops the loop.
                var trimmedText = item.Trim();

                if (!string.IsNullOrEmpty(trimmedText))
                {
                    using var command = connection.CreateCommand();
                    command.CommandType = CommandType.Text;
                    command.CommandText = trimmedText;
                    command.ExecuteNonQuery();
                }
            }
        }

        private void Vacuum()
        {
            using var command = GetTextCommand();
            // Goes through GetTextCommand, so compacting needs an open pool.
            command.CommandText = "vacuum;";
            command.ExecuteNonQuery();
        }

        protected void ThrowIfNotOpen()
        {
            if (!IsConnectionPoolOpen)
            {
                throw new InvalidOperationException("The database isn't open.");
            }
        }

        /// <summary>
        /// Deletes all of the rows of a specified table.
        /// </summary>
        /// <param name="table">The name of the table from which to delete all rows.</param>
        public void ClearTable(string table)
        {
            using var command = GetTextCommand();
            // Embedded double quotes are doubled inside the quoted identifier. For example, a
            // table named my"tbl gives DELETE FROM "my""tbl".
            command.CommandText = "DELETE FROM \"" + table?.Replace("\"", "\"\"") + "\"";
            command.ExecuteNonQuery();
        }
    }
}
