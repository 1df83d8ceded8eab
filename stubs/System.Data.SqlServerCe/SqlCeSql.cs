// Part of the System.Data.SqlServerCe stand-in: rewrites the SQL Server Compact DDL the project
// runs into its SQLite form.
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe
{
    internal static class SqlCeSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private static readonly Regex TableDefinition = new(@"^\s*(?:CREATE|ALTER)\s+TABLE\b", Options);

        // "[Id] integer IDENTITY" becomes SQLite's auto-numbered row id column.
        private static readonly Regex Identity = new(@"\b(?:int|integer|bigint)\s+IDENTITY\b(?:\s*\(\s*\d+\s*,\s*\d+\s*\))?", Options);

        // SQL Server Compact compares text without case by default.
        private static readonly Regex TextType = new(@"\b(?:nvarchar|nchar|ntext|varchar|char)\b(?:\s*\(\s*\d+\s*\))?", Options);

        private static readonly Regex InformationSchemaTables = new(@"\bINFORMATION_SCHEMA\.TABLES\b", Options);

        private static readonly Regex AddConstraint = new(
            @"^\s*ALTER\s+TABLE\s+(?<table>\[[^\]]+\]|""[^""]+""|\w+)\s+ADD\s+CONSTRAINT\s+(?<name>\[[^\]]+\]|""[^""]+""|\w+)\s+(?<definition>(?<kind>PRIMARY\s+KEY|UNIQUE|FOREIGN\s+KEY)\s*(?<columns>\([^)]*\)).*?)\s*;?\s*$",
            Options | RegexOptions.Singleline);

        public static string Translate(string sql)
        {
            if (TableDefinition.IsMatch(sql))
            {
                // The seed and increment of IDENTITY(seed, increment) are dropped: SQLite numbers
                // from 1 in steps of 1, while SQL Server Compact honours both.
                sql = Identity.Replace(sql, "INTEGER PRIMARY KEY AUTOINCREMENT");
                sql = TextType.Replace(sql, "$0 COLLATE NOCASE");
            }

            // The view offers only TABLE_NAME here, unlike SQL Server Compact's
            // INFORMATION_SCHEMA.TABLES, which also has columns such as TABLE_TYPE.
            return InformationSchemaTables.Replace(sql, "(SELECT name COLLATE NOCASE AS TABLE_NAME FROM sqlite_master WHERE type = 'table')");
        }

        /// <summary>
        /// SQLite cannot add a constraint to a table: a primary key or unique constraint becomes a
        /// unique index of the constraint's name, and a foreign key rebuilds the table with it.
        /// </summary>
        public static bool TryRunTableConstraint(SqlCeConnection connection, string sql, out int affected)
        {
            affected = 0;
            var match = AddConstraint.Match(sql);
            if (!match.Success)
            {
                return false;
            }

            var table = match.Groups["table"].Value;
            var name = match.Groups["name"].Value;
            try
            {
                if (match.Groups["kind"].Value.StartsWith("FOREIGN", StringComparison.OrdinalIgnoreCase))
                {
                    AddTableConstraint(connection, Unquote(table), $"CONSTRAINT {name} {match.Groups["definition"].Value}");
                }
                else
                {
                    // A unique index lets its columns hold NULL, while a SQL Server Compact
                    // primary key rejects NULL in them.
                    Execute(connection, $"CREATE UNIQUE INDEX {name} ON {table} {match.Groups["columns"].Value};");
                }
            }
            catch (SQLiteException ex)
            {
                throw SqlCeException.From(ex);
            }

            return true;
        }

        public static string Quote(string identifier)
            => "[" + identifier.Replace("]", "]]") + "]";

        public static string Unquote(string identifier)
            => identifier.Length > 1 && (identifier[0] == '[' || identifier[0] == '"')
                ? identifier.Substring(1, identifier.Length - 2)
                : identifier;

        private static void AddTableConstraint(SqlCeConnection connection, string tableName, string constraint)
        {
            string? createSql;
            using (var command = connection.NewCommand("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @name COLLATE NOCASE;"))
            {
                command.Parameters.AddWithValue("@name", tableName);
                createSql = command.ExecuteScalar() as string;
            }

            if (createSql is null)
            {
                throw SqlCeException.FromJetError($"The specified table does not exist. [ {tableName} ]", 3639);
            }

            var indexSql = new List<string>();
            using (var command = connection.NewCommand("SELECT sql FROM sqlite_master WHERE type = 'index' AND tbl_name = @name COLLATE NOCASE AND sql IS NOT NULL;"))
            {
                command.Parameters.AddWithValue("@name", tableName);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    indexSql.Add(reader.GetString(0));
                }
            }

            var definition = createSql.Substring(createSql.IndexOf('('));
            definition = definition.Substring(0, definition.LastIndexOf(')')) + ", " + constraint + ")";
            var rebuilt = Quote(tableName + "_rebuild");

            // Foreign keys can only be switched off outside a transaction; off, dropping the old
            // table touches no rows of the tables that refer to it.
            var switchForeignKeys = connection.ActiveTransaction is null;
            if (switchForeignKeys)
            {
                Execute(connection, "PRAGMA foreign_keys = OFF;");
            }

            try
            {
                Execute(connection, "SAVEPOINT sqlce_add_constraint;");
                try
                {
                    Execute(connection, $"CREATE TABLE {rebuilt} {definition};");
                    Execute(connection, $"INSERT INTO {rebuilt} SELECT * FROM {Quote(tableName)};");
                    Execute(connection, $"DROP TABLE {Quote(tableName)};");
                    Execute(connection, $"ALTER TABLE {rebuilt} RENAME TO {Quote(tableName)};");
                    foreach (var sql in indexSql)
                    {
                        Execute(connection, sql);
                    }

                    Execute(connection, "RELEASE sqlce_add_constraint;");
                }
                catch
                {
                    Execute(connection, "ROLLBACK TO sqlce_add_constraint; RELEASE sqlce_add_constraint;");
                    throw;
                }
            }
            finally
            {
                if (switchForeignKeys)
                {
                    Execute(connection, "PRAGMA foreign_keys = ON;");
                }
            }
        }

        private static void Execute(SqlCeConnection connection, string sql)
        {
            using var command = connection.NewCommand(sql);
            command.ExecuteNonQuery();
        }
    }
}
