/*
 * Maps rows of the StringData table, supplying its creation statements and reading and writing
 * columns by fixed ordinal. The constants follow the column order in the CREATE TABLE statement:
 * Id 0, Data 1, NextId 2, so reordering columns there means changing them here too.
 */
using System.Collections.Generic;
using System.Data;

namespace DorneBex.Data.SqlCe
{
    public class StringDataTableMapper
    {
        private const int DataOrdinal = 1;
        private const int IdOrdinal = 0;
        private const int NextIdOrdinal = 2;

        public static readonly string PrimaryKey = "PK_StringData_Id";

        public static readonly string TableName = "StringData";

        public static IList<string> GetTableSchema()
        {
            return new List<string>
            {
                "CREATE TABLE [StringData] ([Id] integer IDENTITY NOT NULL, [Data] nvarchar(200) NULL, [NextId] integer NULL);",
                "ALTER TABLE [StringData] ADD CONSTRAINT [PK_StringData_Id] PRIMARY KEY ([Id]);"
            };
        }

        /// <summary>
        /// Id is never written because the IDENTITY column gets its value from the database; the
        /// schema limits Data to 200 characters.
        /// </summary>
        public void FillRecord(ISettableRecord record, string value, int? nextId)
        {
            record.SetString(DataOrdinal, value);

            if (!nextId.HasValue)
            {
                // A missing nextId is stored as a null value, matching the nullable NextId column.
                record.SetValue(NextIdOrdinal, null);
                return;
            }
            record.SetInt32(NextIdOrdinal, nextId.Value);
        }

        public int GetId(IDataRecord record)
        {
            return DbDataHandler.GetInt32(IdOrdinal, record);
        }

        public int? GetNextId(IDataReader record)
        {
            return DbDataHandler.GetNullableInt32(NextIdOrdinal, record);
        }

        public string GetStringData(IDataRecord record)
        {
            return DbDataHandler.GetString(DataOrdinal, record);
        }
    }
}
