// Stand-in for System.Data.SqlServerCe's SqlCeConnection: opens the "Data Source" file through SQLite.
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        private SQLiteConnection? _connection;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString ?? string.Empty;
        }

        public string ConnectionString { get; }

        public ConnectionState State => _connection?.State ?? ConnectionState.Closed;

        internal SQLiteTransaction? ActiveTransaction { get; set; }

        internal SQLiteConnection Inner
            => _connection is { State: ConnectionState.Open } ? _connection : throw new InvalidOperationException("The connection is not open.");

        public void Open()
        {
            if (State == ConnectionState.Open)
            {
                return;
            }

            // Only Data Source and the mode are read; other SQL Server Compact settings in the
            // string, such as Password or Max Database Size, are ignored.
            var settings = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            var dataSource = GetSetting(settings, "Data Source");
            if (string.IsNullOrEmpty(dataSource))
            {
                throw SqlCeException.FromNativeError("The database file name is not valid.", 25010);
            }

            // Only Read Only changes anything here; SQL Server Compact's Exclusive and Shared Read
            // modes open as an ordinary read-write connection.
            var mode = GetSetting(settings, "Mode") ?? GetSetting(settings, "File Mode");
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = dataSource,
                FailIfMissing = true,
                ForeignKeys = true,
                Pooling = false,
                ReadOnly = string.Equals(mode, "Read Only", StringComparison.OrdinalIgnoreCase)
            };

            _connection?.Dispose();
            _connection = new SQLiteConnection(builder.ToString());
            try
            {
                _connection.Open();
                _connection.SetExtendedResultCodes(true);
            }
            catch (SQLiteException ex)
            {
                _connection.Dispose();
                _connection = null;
                throw SqlCeException.From(ex);
            }
        }

        public void Close()
        {
            ActiveTransaction?.Dispose();
            ActiveTransaction = null;
            _connection?.Close();
        }

        public SqlCeTransaction BeginTransaction()
        {
            if (ActiveTransaction is not null)
            {
                throw new InvalidOperationException("The connection already has a transaction.");
            }

            ActiveTransaction = Inner.BeginTransaction();
            return new SqlCeTransaction(this, ActiveTransaction);
        }

        public SqlCeCommand CreateCommand()
            => new(this);

        public void Dispose()
        {
            Close();
            _connection?.Dispose();
            _connection = null;
        }

        internal SQLiteCommand NewCommand(string commandText)
        {
            var command = Inner.CreateCommand();
            command.Transaction = ActiveTransaction;
            command.CommandText = commandText;
            return command;
        }

        internal static string? GetSetting(DbConnectionStringBuilder settings, string key)
            => settings.TryGetValue(key, out var value) ? Convert.ToString(value)?.Trim() : null;
    }
}
