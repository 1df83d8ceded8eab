// Stand-in for System.Data.SqlServerCe's SqlCeResultSet: an updatable cursor over the rows of a
// SQLite table (read when opened), whose inserts, updates and deletes go to the table at once.
using System.Data.SQLite;
using System.Text;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeResultSet : IDataReader
    {
        private readonly SqlCeConnection _connection;
        private readonly SqlCeTable? _table;
        private readonly string[] _names;
        private readonly string[] _types;
        private readonly List<SqlCeUpdatableRecord> _rows = new();
        private int _position = -1;

        private SqlCeResultSet(SqlCeConnection connection, SqlCeTable? table, string[] names, string[] types)
        {
            _connection = connection;
            _table = table;
            _names = names;
            _types = types;
        }

        public bool Updatable => _table is not null;

        public int FieldCount => _names.Length;

        public int Depth => 0;

        public bool IsClosed { get; private set; }

        public int RecordsAffected => -1;

        public object this[int i] => Current.GetValue(i);

        public object this[string name] => Current.GetValue(GetOrdinal(name));

        private SqlCeUpdatableRecord Current
            => _position >= 0 && _position < _rows.Count ? _rows[_position] : throw new InvalidOperationException("No data exists for the row/column.");

        internal static SqlCeResultSet FromTable(SqlCeCommand command, SqlCeTable table, string? indexName, object?[]? range)
        {
            var connection = command.Connection;
            var resultSet = new SqlCeResultSet(connection, table, table.Columns, table.Types);
            var indexColumns = string.IsNullOrEmpty(indexName) ? Array.Empty<string>() : table.GetIndexColumns(connection, indexName);

            var sql = new StringBuilder($"SELECT _rowid_, * FROM {table.QuotedName}");
            var values = new List<object?>();
            if (range is not null)
            {
                if (range.Length == 0 || range.Length > indexColumns.Length)
                {
                    throw new ArgumentException("The range needs one value for each of the first columns of the index.");
                }

                for (var i = 0; i < range.Length; i++)
                {
                    sql.Append(i == 0 ? " WHERE " : " AND ").Append($"{SqlCeSql.Quote(indexColumns[i])} IS @v{i}");
                    values.Add(range[i]);
                }
            }

            sql.Append(" ORDER BY ").Append(indexColumns.Length > 0 ? string.Join(", ", indexColumns.Select(SqlCeSql.Quote)) : "_rowid_");

            using var query = resultSet.NewCommand(sql.ToString(), values);
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                resultSet._rows.Add(resultSet.ReadRow(reader, 1, reader.GetInt64(0)));
            }

            return resultSet;
        }

        internal static SqlCeResultSet FromQuery(SqlCeCommand command, SQLiteCommand query)
        {
            using var reader = query.ExecuteReader();
            var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            var types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
            var resultSet = new SqlCeResultSet(command.Connection, null, names, types);
            while (reader.Read())
            {
                resultSet._rows.Add(resultSet.ReadRow(reader, 0, -1));
            }

            return resultSet;
        }

        /// <summary>
        /// Rows are only read forwards here; SQL Server Compact's result set also has Seek,
        /// ReadFirst, ReadLast, ReadPrevious, ReadAbsolute and ReadRelative.
        /// </summary>
        public bool Read()
        {
            if (_position < _rows.Count)
            {
                _position++;
            }

            return _position < _rows.Count;
        }

        public SqlCeUpdatableRecord CreateRecord()
        {
            RequireTable();
            var values = Enumerable.Repeat<object>(DBNull.Value, _names.Length).ToArray();
            return new SqlCeUpdatableRecord(_names, _types, values, 0);
        }

        public void Insert(SqlCeUpdatableRecord record)
            => Insert(record, DbInsertOptions.KeepCurrentPosition);

        /// <summary>
        /// Columns never set take their defaults. The row read back from the table, with its
        /// defaults and identity, joins the result set.
        /// </summary>
        public void Insert(SqlCeUpdatableRecord record, DbInsertOptions options)
        {
            var table = RequireTable();
            var columns = Enumerable.Range(0, _names.Length).Where(i => record.Changed[i]).ToList();
            var sql = columns.Count == 0
                ? $"INSERT INTO {table.QuotedName} DEFAULT VALUES;"
                : $"INSERT INTO {table.QuotedName} ({string.Join(", ", columns.Select(i => SqlCeSql.Quote(_names[i])))}) VALUES ({string.Join(", ", columns.Select((_, n) => "@v" + n))});";

            Execute(sql, columns.Select(i => record.Values[i]));
            _rows.Add(LoadRow(_connection.Inner.LastInsertRowId));

            if (options == DbInsertOptions.PositionOnInsertedRow)
            {
                _position = _rows.Count - 1;
            }
        }

        /// <summary>
        /// Writes the values set on the current row, then reads the row back.
        /// </summary>
        public void Update()
        {
            var table = RequireTable();
            var row = Current;
            var assignments = new List<string>();
            var values = new List<object?>();
            for (var i = 0; i < _names.Length; i++)
            {
                if (row.Changed[i])
                {
                    assignments.Add($"{SqlCeSql.Quote(_names[i])} = @v{values.Count}");
                    values.Add(row.Values[i]);
                }
                else if (row.Defaulted[i])
                {
                    assignments.Add($"{SqlCeSql.Quote(_names[i])} = {table.Defaults[i] ?? "NULL"}");
                }
            }

            if (assignments.Count == 0)
            {
                return;
            }

            values.Add(row.RowId);
            Execute($"UPDATE {table.QuotedName} SET {string.Join(", ", assignments)} WHERE _rowid_ = @v{values.Count - 1};", values);
            _rows[_position] = LoadRow(row.RowId);
        }

        /// <summary>
        /// Deletes the current row; the next Read moves to the row after it.
        /// </summary>
        public void Delete()
        {
            var table = RequireTable();
            Execute($"DELETE FROM {table.QuotedName} WHERE _rowid_ = @v0;", new object?[] { Current.RowId });
            _rows.RemoveAt(_position);
            _position--;
        }

        public bool GetBoolean(int i) => Current.GetBoolean(i);

        public byte GetByte(int i) => Current.GetByte(i);

        public long GetBytes(int i, long fieldOffset, byte[]? buffer, int bufferoffset, int length) => Current.GetBytes(i, fieldOffset, buffer, bufferoffset, length);

        public char GetChar(int i) => Current.GetChar(i);

        public long GetChars(int i, long fieldoffset, char[]? buffer, int bufferoffset, int length) => Current.GetChars(i, fieldoffset, buffer, bufferoffset, length);

        public IDataReader GetData(int i) => throw new NotSupportedException();

        public string GetDataTypeName(int i) => _types[i];

        public DateTime GetDateTime(int i) => Current.GetDateTime(i);

        public decimal GetDecimal(int i) => Current.GetDecimal(i);

        public double GetDouble(int i) => Current.GetDouble(i);

        public Type GetFieldType(int i) => Current.GetFieldType(i);

        public float GetFloat(int i) => Current.GetFloat(i);

        public Guid GetGuid(int i) => Current.GetGuid(i);

        public short GetInt16(int i) => Current.GetInt16(i);

        public int GetInt32(int i) => Current.GetInt32(i);

        public long GetInt64(int i) => Current.GetInt64(i);

        public string GetName(int i) => _names[i];

        public int GetOrdinal(string name) => SqlCeUpdatableRecord.GetOrdinal(_names, name);

        public string GetString(int i) => Current.GetString(i);

        public object GetValue(int i) => Current.GetValue(i);

        public int GetValues(object[] values) => Current.GetValues(values);

        public bool IsDBNull(int i) => Current.IsDBNull(i);

        /// <summary>
        /// Always throws here, whereas SQL Server Compact returns a table describing the columns.
        /// </summary>
        public DataTable GetSchemaTable() => throw new NotSupportedException();

        public bool NextResult() => false;

        public void SetBoolean(int ordinal, bool value) => Current.SetBoolean(ordinal, value);

        public void SetByte(int ordinal, byte value) => Current.SetByte(ordinal, value);

        public void SetBytes(int ordinal, long dataIndex, byte[] buffer, int bufferIndex, int length) => Current.SetBytes(ordinal, dataIndex, buffer, bufferIndex, length);

        public void SetChar(int ordinal, char value) => Current.SetChar(ordinal, value);

        public void SetChars(int ordinal, long dataIndex, char[] buffer, int bufferIndex, int length) => Current.SetChars(ordinal, dataIndex, buffer, bufferIndex, length);

        public void SetDateTime(int ordinal, DateTime value) => Current.SetDateTime(ordinal, value);

        public void SetDecimal(int ordinal, decimal value) => Current.SetDecimal(ordinal, value);

        public void SetDefault(int ordinal) => Current.SetDefault(ordinal);

        public void SetDouble(int ordinal, double value) => Current.SetDouble(ordinal, value);

        public void SetFloat(int ordinal, float value) => Current.SetFloat(ordinal, value);

        public void SetGuid(int ordinal, Guid value) => Current.SetGuid(ordinal, value);

        public void SetInt16(int ordinal, short value) => Current.SetInt16(ordinal, value);

        public void SetInt32(int ordinal, int value) => Current.SetInt32(ordinal, value);

        public void SetInt64(int ordinal, long value) => Current.SetInt64(ordinal, value);

        public void SetString(int ordinal, string? value) => Current.SetString(ordinal, value);

        public void SetValue(int ordinal, object? value) => Current.SetValue(ordinal, value);

        public int SetValues(object[] values) => Current.SetValues(values);

        public void Close()
        {
            IsClosed = true;
            _rows.Clear();
            _position = -1;
        }

        public void Dispose()
            => Close();

        private SqlCeTable RequireTable()
            => _table ?? throw new InvalidOperationException("The result set is not updatable.");

        private SqlCeUpdatableRecord ReadRow(SQLiteDataReader reader, int first, long rowId)
        {
            var values = new object[_names.Length];
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = reader.GetValue(first + i);
            }

            return new SqlCeUpdatableRecord(_names, _types, values, rowId);
        }

        private SqlCeUpdatableRecord LoadRow(long rowId)
        {
            using var query = NewCommand($"SELECT _rowid_, * FROM {_table!.QuotedName} WHERE _rowid_ = @v0;", new object?[] { rowId });
            using var reader = query.ExecuteReader();
            reader.Read();
            return ReadRow(reader, 1, rowId);
        }

        private SQLiteCommand NewCommand(string sql, IEnumerable<object?> values)
        {
            var command = _connection.NewCommand(sql);
            var n = 0;
            foreach (var value in values)
            {
                command.Parameters.AddWithValue("@v" + n++, value ?? DBNull.Value);
            }

            return command;
        }

        private void Execute(string sql, IEnumerable<object?> values)
        {
            try
            {
                using var command = NewCommand(sql, values);
                command.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                throw SqlCeException.From(ex);
            }
        }
    }
}
