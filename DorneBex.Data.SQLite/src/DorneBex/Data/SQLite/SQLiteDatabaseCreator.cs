using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace DorneBex.Data.SQLite
{
    public class SQLiteDatabaseCreator
    {
        private static void LoadSchema(string fileName, IEnumerable<string> schemaSqlQueries)
        {
            // This standardizes how a Conduit project file gets opened, so that any logic related to "how" it is done can be shared.
            // At the present time, this does foreign key enforcement (required for the mod list) and pooling (to prevent stuff from fighting over resources).
            var connectionString = $"Data Source = {fileName}; Pooling = True; ForeignKeys = True;";

            using var db = new SQLiteConnection(connectionString);
            db.Open();

            foreach (var item in schemaSqlQueries)
            {
                var trimmedText = item.Trim();

                if (!string.IsNullOrEmpty(trimmedText))
                {
                    using var command = db.CreateCommand();
                    command.CommandType = CommandType.Text;
                    // The untrimmed text is executed; trimming is used only to skip blank entries.
                    command.CommandText = item;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Creates an SQLite database.
        /// </summary>
        /// <param name="fileName">The database filename.</param>
        /// <returns>Returns the created database handle.</returns>
        public T CreateDatabase<T>(string fileName)
            where T : SQLiteDatabase
        {
            CreateDatabaseFile(fileName);
            // T needs a public constructor taking only the file name.
            return (T)Activator.CreateInstance(typeof(T), fileName)!;
        }

        /// <summary>
        /// Create an SQLite database from a SQL schema list.
        /// </summary>
        /// <param name="fileName">The database filename.</param>
        /// <param name="schemaSqlQueries">The SQL schema list.</param>
        /// <returns>Returns the created database handle.</returns>
        public T CreateDatabase<T>(string fileName, IList<string> schemaSqlQueries)
            where T : SQLiteDatabase
        {
            CreateDatabaseFile(fileName);
            LoadSchema(fileName, schemaSqlQueries);
            return (T)Activator.CreateInstance(typeof(T), fileName)!;
        }

        /// <summary>
        /// Create an SQLite database from a SQL schema list.
        /// </summary>
        /// <param name="fileName">The database filename.</param>
        /// <param name="schemaSqlQueries">The SQL schema list.</param>
        public void CreateDatabase(string fileName, IList<string> schemaSqlQueries)
        {
            CreateDatabaseFile(fileName);
            LoadSchema(fileName, schemaSqlQueries);
        }

        protected virtual void CreateDatabaseFile(string fileName)
        {
            // In memory doesn't get created - it isn't an actual file. Either way, we need to
            // make sure the schema is applied to the database, even memory.
            const string memoryOnlyPath = ":memory:";

            // ":memory:" is not a file, so no file is created for it; each connection there gets
            // its own empty database.
            if (!Equals(fileName, memoryOnlyPath))
            {
                SQLiteConnection.CreateFile(fileName);
            }
        }
    }
}
