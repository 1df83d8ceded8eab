/*
 * Describes the Settings table through the SQL scripts that create it. It also defines how a row's
 * name and optional StringData id are written to a record by column position and how the id is
 * read back.
 */
using System.Data;

namespace DorneBex.Data.SqlCe
{
    public class SettingsTableMapper
    {
        public static readonly string PrimaryKey = "PK_Settings_Name";
        public static readonly string TableName = "Settings";

        /// <summary>
        /// These positions match the column order in the CREATE TABLE script: Name is 0 and
        /// StringDataId is 1.
        /// </summary>
        private const int NameOrdinal = 0;
        private const int StringDataIdOrdinal = 1;

        public static IList<string> GetTableSchema()
        {
            // Run the scripts in this order: the table must exist before its constraints are
            // added, and the foreign key needs a StringData table with an Id column. ON DELETE
            // CASCADE removes the settings that point to a deleted StringData row.
            var scripts = new List<string>
            {
                "CREATE TABLE [Settings] ([Name] nvarchar(125) NOT NULL, [StringDataId] integer NULL);",
                "ALTER TABLE [Settings] ADD CONSTRAINT [PK_Settings_Name] PRIMARY KEY ([Name]);",
                "ALTER TABLE [Settings] ADD CONSTRAINT [FK_Settings_StringDataId] FOREIGN KEY ([StringDataId]) REFERENCES [StringData]([Id]) ON DELETE CASCADE ON UPDATE CASCADE;"
            };

            return scripts;
        }

        public void FillRecord(ISettableRecord record, string name, int? stringId)
        {
            record.SetString(NameOrdinal, name);

            if (stringId.HasValue)
            {
                record.SetInt32(StringDataIdOrdinal, stringId.Value);
            }
            else
            {
                // A missing id is stored as a database null, which the nullable StringDataId
                // column allows.
                record.SetValue(StringDataIdOrdinal, null);
            }
        }

        public int? GetStringDataId(IDataRecord record)
        {
            return DbDataHandler.GetNullableInt32(StringDataIdOrdinal, record);
        }
    }
}
