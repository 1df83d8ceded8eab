using System;

namespace DorneBex.Data.SQLite
{
    /// <summary>
    /// Key/value pairs kept in a two-column table of the database, created on first use. Each
    /// instance works on the connection of the thread that uses it, as SQLiteDatabase hands one
    /// out per thread.
    /// </summary>
    public class SQLiteKeyValueTable : IKeyValueStore, IDisposable
    {
        private readonly SQLiteDatabase _database;
        private readonly string _quotedTableName;
        /// <summary>
        /// Per instance, so each thread's table issues CREATE TABLE IF NOT EXISTS once, on its
        /// first operation.
        /// </summary>
        private bool _tableVerified;

        public SQLiteKeyValueTable(string tableName, SQLiteDatabase database)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException(nameof(tableName));
            }

            _database = database ?? throw new ArgumentNullException(nameof(database));
            TableName = tableName;
            _quotedTableName = "\"" + tableName.Replace("\"", "\"\"") + "\"";
        }

        public string TableName { get; }

        public bool IsDisposed { get; private set; }

        public bool ContainsKey(string key)
            => ReadValue(key, out _);

        public T GetValue<T>(string key, Func<string, T> converter)
        {
            if (converter is null)
            {
                throw new ArgumentNullException(nameof(converter));
            }

            // A missing key returns default(T) without calling the converter; a stored NULL calls
            // it with null.
            return ReadValue(key, out var value) ? converter(value!) : default!;
        }

        public void SetValue<T>(string key, T value, Func<T, string> converter)
        {
            if (converter is null)
            {
                throw new ArgumentNullException(nameof(converter));
            }

            VerifyTable();
            using var command = _database.GetTextCommand();
            // Key is the primary key, so setting an existing key replaces its row.
            command.CommandText = $"INSERT OR REPLACE INTO {_quotedTableName} (\"Key\", \"Value\") VALUES (@key, @value);";
            command.Parameters.AddWithValue("@key", key);
            // A converter returning null stores SQL NULL; ContainsKey still returns true for that
            // key.
            command.Parameters.AddWithValue("@value", (object?)converter(value) ?? DBNull.Value);
            command.ExecuteNonQuery();
        }

        public void Remove(string key)
        {
            VerifyTable();
            using var command = _database.GetTextCommand();
            command.CommandText = $"DELETE FROM {_quotedTableName} WHERE \"Key\" = @key;";
            command.Parameters.AddWithValue("@key", key);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Only flags the instance; the table and its rows stay in the database.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
        }

        private bool ReadValue(string key, out string? value)
        {
            // Runs before the query so a missing table is created rather than failing the SELECT,
            // and a disposed instance throws first.
            VerifyTable();
            using var command = _database.GetTextCommand();
            command.CommandText = $"SELECT \"Value\" FROM {_quotedTableName} WHERE \"Key\" = @key;";
            command.Parameters.AddWithValue("@key", key);
            using var reader = command.ExecuteReader();

            if (!reader.Read())
            {
                value = null;
                return false;
            }

            value = reader.IsDBNull(0) ? null : reader.GetString(0);
            return true;
        }

        private void VerifyTable()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(SQLiteKeyValueTable));
            }

            if (_tableVerified)
            {
                return;
            }

            using var command = _database.GetTextCommand();
            command.CommandText = $"CREATE TABLE IF NOT EXISTS {_quotedTableName} (\"Key\" TEXT NOT NULL PRIMARY KEY, \"Value\" TEXT NULL);";
            command.ExecuteNonQuery();
            _tableVerified = true;
        }
    }
}
