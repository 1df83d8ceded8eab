using SQLite;

namespace DorneBex.DataSync;

public static class DataStorageInitializer
{
    /// <summary>
    /// Running this against a file that already has these tables fails at the first CREATE TABLE,
    /// since none of the statements use IF NOT EXISTS.
    /// </summary>
    public static async Task CreateNewDatabase(string filepath)
    {
        // The second argument is sqlite-net's storeDateTimeAsTicks flag, so DateTime values
        // written through this connection are stored as ticks.
        var connection = new SQLiteAsyncConnection(filepath, true);
        try
        {            
            await InitializeDatabase(connection);
        }
        finally
        {
            // Closing in finally releases the file even when a statement throws; SQLite rolls back
            // a transaction still open at close, so a failed run commits none of the schema.
            await connection.CloseAsync();
        }
    }
    
    private static async Task InitializeDatabase(SQLiteAsyncConnection connection)
    {
        var definitionInfo = new List<string>
        {
            "BEGIN;",
            "PRAGMA application_id = 8573",
            "PRAGMA user_version = 10000",
            
            // Table definitions
            "CREATE TABLE [uinta_record_type] ([id] TEXT NOT NULL PRIMARY KEY, [name] TEXT, [style] JSON, [description] TEXT, [groupParentId] TEXT, [subsectionParentId] TEXT, [metaData] JSON, [localCreated] DATETIME, [localUpdated] DATETIME, [ownedBy] TEXT, [updatedBy] TEXT, [reservedName] TEXT,FOREIGN KEY (groupParentId) REFERENCES uinta_record_type(id),  FOREIGN KEY (subsectionParentId) REFERENCES uinta_record_type(id),  FOREIGN KEY (ownedBy) REFERENCES uinta_user(id),  FOREIGN KEY (updatedBy) REFERENCES uinta_user(id))",
            "CREATE TABLE [uinta_trait] ([id] TEXT NOT NULL PRIMARY KEY, [name] TEXT, [description] TEXT, [dataType] INTEGER, [valueType] INTEGER, [metaData] JSON, [relatedRecordTypeId] TEXT, [localCreated] DATETIME, [localUpdated] DATETIME, [ownedBy] TEXT, [updatedBy] TEXT, [reservedName] TEXT, FOREIGN KEY (relatedRecordTypeId) REFERENCES uinta_record_type(id),  FOREIGN KEY (ownedBy) REFERENCES uinta_user(id),  FOREIGN KEY (updatedBy) REFERENCES uinta_user(id))",
            "CREATE TABLE [uinta_record_type_trait] ([id] TEXT NOT NULL PRIMARY KEY, [recordTypeId] TEXT, [traitId] TEXT, [sortOrder] INTEGER, [relatedRecordTypeId] TEXT, [metaData] JSON, [localCreated] DATETIME, [localUpdated] DATETIME, [ownedBy] TEXT, [updatedBy] TEXT, [reservedName] TEXT, FOREIGN KEY (traitId) REFERENCES uinta_trait(id),  FOREIGN KEY (recordTypeId) REFERENCES uinta_record_type(id),  FOREIGN KEY (relatedRecordTypeId) REFERENCES uinta_record_type(id),  FOREIGN KEY (ownedBy) REFERENCES uinta_user(id),  FOREIGN KEY (updatedBy) REFERENCES uinta_user(id))",
            "CREATE TABLE [uinta_template_data] ([id] TEXT NOT NULL PRIMARY KEY, [type] INTEGER, [recordTypeId] TEXT, [traitId] TEXT, [index] INTEGER, [metaData] JSON, [localCreated] DATETIME, [localUpdated] DATETIME, [ownedBy] TEXT, [updatedBy] TEXT, [reservedName] TEXT, FOREIGN KEY (traitId) REFERENCES uinta_trait(id),  FOREIGN KEY (recordTypeId) REFERENCES uinta_record_type(id),  FOREIGN KEY (ownedBy) REFERENCES uinta_user(id),  FOREIGN KEY (updatedBy) REFERENCES uinta_user(id))",
            "CREATE TABLE [uinta_record] ([id] TEXT NOT NULL PRIMARY KEY, [name] TEXT, [recordTypeId] TEXT, [minX] REAL, [minY] REAL, [maxX] REAL, [maxY] REAL, [recordDate] DATETIME, [style] JSON, [traitData] JSON, [subsectionParentId] TEXT, [archived] BOOLEAN, [metaData] JSON, [localCreated] DATETIME, [localUpdated] DATETIME, [ownedBy] TEXT, [updatedBy] TEXT, [reservedName] TEXT, FOREIGN KEY (recordTypeId) REFERENCES uinta_record_type(id),  FOREIGN KEY (subsectionParentId) REFERENCES uinta_record(id),  FOREIGN KEY (ownedBy) REFERENCES uinta_user(id),  FOREIGN KEY (updatedBy) REFERENCES uinta_user(id))",
            "CREATE INDEX 'idx_record_name' ON 'uinta_record'('name')",
            "CREATE INDEX 'idx_record_form' ON 'uinta_record'('recordTypeId')",
            "CREATE TABLE [uinta_link] ([id] TEXT NOT NULL PRIMARY KEY, [recordId] TEXT, [targetRecordId] TEXT, [index] INTEGER, [recordTypeTraitId] TEXT, [displayName] TEXT,  FOREIGN KEY (recordId) REFERENCES uinta_record(id),  FOREIGN KEY (recordTypeTraitId) REFERENCES uinta_record_type_trait(id),  FOREIGN KEY (targetRecordId) REFERENCES uinta_record(id))",
            "CREATE TABLE [uinta_setting] ([id] TEXT NOT NULL PRIMARY KEY, [key] TEXT, [secondaryKey] TEXT, [type] INTEGER, [value] TEXT, [localCreated] DATETIME, [localUpdated] DATETIME, [ownedBy] TEXT, [updatedBy] TEXT, [reservedName] TEXT, FOREIGN KEY (ownedBy) REFERENCES uinta_user(id),  FOREIGN KEY (updatedBy) REFERENCES uinta_user(id))",
            "CREATE TABLE [uinta_attachment] ([id] TEXT NOT NULL PRIMARY KEY, [recordId] TEXT, [index] INTEGER, [name] TEXT, [mimeType] TEXT, [isUploaded] BOOLEAN, [data] BLOB, FOREIGN KEY (recordId) REFERENCES uinta_record(id) ON DELETE CASCADE) ",
            "END;",
        };
        
        // Statements run one at a time in list order, each in its own ExecuteAsync call, so BEGIN
        // runs first and END last.
        foreach (var sql in definitionInfo)
        {
            await connection.ExecuteAsync(sql).ConfigureAwait(false);
        }
    }
}
