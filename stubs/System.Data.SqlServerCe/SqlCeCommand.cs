// Stand-in for System.Data.SqlServerCe's SqlCeCommand: text commands run on SQLite after SqlCeSql
// rewrites the SQL Server Compact DDL; TableDirect commands open a SqlCeResultSet on a table.
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : IDisposable, IAsyncDisposable
    {
        private readonly SqlCeConnection _connection;
        private object?[]? _rangeValues;

        internal SqlCeCommand(SqlCeConnection connection)
        {
            _connection = connection;
        }

        public string CommandText { get; set; } = string.Empty;

        public CommandType CommandType { get; set; } = CommandType.Text;

        /// <summary>
        /// With TableDirect, the index whose columns SetRange matches.
        /// </summary>
        public string? IndexName { get; set; }

        public SqlCeParameterCollection Parameters { get; } = new();

        public SqlCeConnection Connection => _connection;

        /// <summary>
        /// Any option but DbRangeOptions.Match throws and endData is ignored, whereas SQL Server
        /// Compact also takes ranges such as Prefix or inclusive and exclusive bounds between
        /// startData and endData.
        /// </summary>
        public void SetRange(DbRangeOptions dbRangeOptions, object?[] startData, object?[]? endData)
        {
            if (dbRangeOptions != DbRangeOptions.Match)
            {
                throw new NotSupportedException("Only DbRangeOptions.Match is supported.");
            }

            _rangeValues = startData ?? throw new ArgumentNullException(nameof(startData));
        }

        public int ExecuteNonQuery()
        {
            if (SqlCeSql.TryRunTableConstraint(_connection, CommandText, out var affected))
            {
                return affected;
            }

            return Run(command => command.ExecuteNonQuery());
        }

        public object? ExecuteScalar()
            => Run(command => command.ExecuteScalar());

        /// <summary>
        /// options is not read: a TableDirect result set is always updatable and a text query's
        /// never is, while SQL Server Compact makes a result set updatable only with
        /// ResultSetOptions.Updatable.
        /// </summary>
        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            try
            {
                if (CommandType != CommandType.TableDirect)
                {
                    using var command = CreateCommand(SqlCeSql.Translate(CommandText));
                    return SqlCeResultSet.FromQuery(this, command);
                }

                var table = SqlCeTable.Load(_connection, CommandText);
                return SqlCeResultSet.FromTable(this, table, IndexName, _rangeValues);
            }
            catch (SQLiteException ex)
            {
                throw SqlCeException.From(ex);
            }
        }

        public void Dispose()
        {
        }

        public ValueTask DisposeAsync()
            => default;

        internal SQLiteCommand CreateCommand(string commandText)
        {
            var command = _connection.NewCommand(commandText);
            foreach (var parameter in Parameters.Items)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }

            return command;
        }

        private T Run<T>(Func<SQLiteCommand, T> execute)
        {
            if (CommandType != CommandType.Text)
            {
                throw new InvalidOperationException("Only text commands can be executed this way.");
            }

            try
            {
                using var command = CreateCommand(SqlCeSql.Translate(CommandText));
                return execute(command);
            }
            catch (SQLiteException ex)
            {
                throw SqlCeException.From(ex);
            }
        }
    }
}
