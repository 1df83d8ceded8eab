// Part of the System.Data.SqlServerCe stand-in: the columns and indexes of a SQLite table.
namespace System.Data.SqlServerCe
{
    internal sealed class SqlCeTable
    {
        private SqlCeTable(string name, string[] columns, string[] types, string?[] defaults)
        {
            Name = name;
            Columns = columns;
            Types = types;
            Defaults = defaults;
        }

        public string Name { get; }

        public string QuotedName => SqlCeSql.Quote(Name);

        public string[] Columns { get; }

        public string[] Types { get; }

        /// <summary>
        /// The column defaults as SQL, or null where a column has none.
        /// </summary>
        public string?[] Defaults { get; }

        public static SqlCeTable Load(SqlCeConnection connection, string tableName)
        {
            var columns = new List<string>();
            var types = new List<string>();
            var defaults = new List<string?>();

            using (var command = connection.NewCommand($"PRAGMA table_info({SqlCeSql.Quote(tableName)});"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    columns.Add(reader.GetString(1));
                    types.Add(reader.IsDBNull(2) ? string.Empty : reader.GetString(2));
                    defaults.Add(reader.IsDBNull(4) ? null : Convert.ToString(reader.GetValue(4)));
                }
            }

            if (columns.Count == 0)
            {
                throw SqlCeException.FromJetError($"The specified table does not exist. [ {tableName} ]", 3639);
            }

            return new SqlCeTable(tableName, columns.ToArray(), types.ToArray(), defaults.ToArray());
        }

        public string[] GetIndexColumns(SqlCeConnection connection, string indexName)
        {
            var columns = new List<string>();
            using (var command = connection.NewCommand($"PRAGMA index_info({SqlCeSql.Quote(indexName)});"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    columns.Add(reader.GetString(2));
                }
            }

            if (columns.Count == 0)
            {
                throw SqlCeException.FromNativeError($"The specified index does not exist. [ {indexName} ]", 1);
            }

            return columns.ToArray();
        }
    }
}
