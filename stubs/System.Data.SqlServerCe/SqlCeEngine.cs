// Stand-in for System.Data.SqlServerCe's SqlCeEngine: creates and shrinks the SQLite database file.
using System.Data.Common;
using System.Data.SQLite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine : IDisposable
    {
        public SqlCeEngine(string connectionString)
        {
            LocalConnectionString = connectionString ?? string.Empty;
        }

        public string LocalConnectionString { get; }

        public void CreateDatabase()
        {
            // Only Data Source is read, so a password, encryption or case-sensitivity setting in
            // the string has no effect, unlike SQL Server Compact, which creates the database with
            // them.
            var settings = new DbConnectionStringBuilder { ConnectionString = LocalConnectionString };
            var dataSource = SqlCeConnection.GetSetting(settings, "Data Source");
            if (string.IsNullOrEmpty(dataSource))
            {
                throw SqlCeException.FromNativeError("The database file name is not valid.", 25010);
            }

            if (File.Exists(dataSource))
            {
                throw SqlCeException.FromNativeError("The database file already exists.", 25114);
            }

            var directory = Path.GetDirectoryName(Path.GetFullPath(dataSource));
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                throw SqlCeException.FromNativeError("The path to the database file is not valid.", 25009);
            }

            try
            {
                var builder = new SQLiteConnectionStringBuilder { DataSource = dataSource, Pooling = false };
                using var connection = new SQLiteConnection(builder.ToString());
                connection.Open();

                // Writing the header makes the new file a database on disk, not an empty file.
                using var command = connection.CreateCommand();
                command.CommandText = "PRAGMA user_version = 1;";
                command.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                throw SqlCeException.From(ex);
            }
        }

        /// <summary>
        /// Reclaims the free pages of the database file.
        /// </summary>
        public void Shrink()
        {
            using var connection = new SqlCeConnection(LocalConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "VACUUM;";
            command.ExecuteNonQuery();
        }

        public void Dispose()
        {
        }
    }
}
