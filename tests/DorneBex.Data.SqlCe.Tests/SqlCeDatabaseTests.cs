/*
 * Checks a SQL Server Compact database created from the schemas of two table mappers: what
 * committed and rolled-back transactions leave in the file, how constraint errors are reported,
 * and writes and lookups through table-direct result sets. Each test creates the database at a
 * fresh temp path and opens it before use. SaveSetting writes a string-data row and then a
 * settings row that points at it. ReadSetting follows that link back. The nested SettingsDatabase
 * runs its single schema update when its tables are verified.
 */
using DorneBex.Data.Exceptions;
using DorneBex.Data.Schema;
using DorneBex.Data.SqlCe;

namespace DorneBex.Data.SqlCe.Tests;

public sealed class SqlCeDatabaseTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance gives each test its own file, and Dispose deletes it.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"dornebex-{Guid.NewGuid():N}.sdf");
    private readonly StringDataTableMapper _stringData = new();
    private readonly SettingsTableMapper _settings = new();

    [Fact]
    public void CreatedDatabaseKeepsCommittedRowsAndRollsBackAFailedTransaction()
    {
        // The first instance is disposed when this block ends, before a second instance opens the
        // same file, so the later checks read what was stored in the file.
        using (var db = CreateDatabase())
        {
            db.Open();
            db.ExecuteInTransaction(() => SaveSetting(db, "Units", "Metric"));
            // The lambda inserts a row and then throws, so the whole transaction must be undone
            // and the exception must still reach the caller.
            Assert.Throws<InvalidOperationException>(() => db.ExecuteInTransaction(() =>
            {
                SaveSetting(db, "Language", "English");
                throw new InvalidOperationException();
            }));
        }

        using var reopened = new SettingsDatabase(_file);
        reopened.Open();
        Assert.Equal("Metric", ReadSetting(reopened, "Units"));
        Assert.Null(ReadSetting(reopened, "Language"));
        // Version 1.1 is the target of the single update listed by GetAvailableUpdates, which
        // VerifyTables applied when the database was opened.
        Assert.Equal(new SchemaVersion(1, 1), reopened.GetSchemaVersion());
    }

    [Fact]
    public void ConstraintViolationsSurfaceAsTypedDatabaseExceptions()
    {
        using var db = CreateDatabase();
        db.Open();
        db.ExecuteInTransaction(() => SaveSetting(db, "Units", "Metric"));

        // The string row inserts without error, but a second settings row named "Units" repeats
        // the settings primary key.
        Assert.Throws<DuplicateRecordException>(() => db.ExecuteInTransaction(() => SaveSetting(db, "Units", "Imperial")));
        // 999 is an id that no string-data row has, so the settings row has no row to refer to.
        Assert.Throws<ForeignKeyConstraintException>(() => db.ExecuteInTransaction(() => InsertSetting(db, "Orphan", 999)));
        Assert.Throws<DatabaseFileAlreadyExistsException>(() => new SqlCeDatabaseCreator().CreateDatabase(_file, new List<string>()));
        // After three failed attempts, the value committed first must still be the one that reads
        // back.
        Assert.Equal("Metric", ReadSetting(db, "Units"));
    }

    [Fact]
    public void FirstColumnIsSetByName()
    {
        using var db = CreateDatabase();
        db.Open();
        db.ExecuteInTransaction(() =>
        {
            using var command = db.GetTableDirectCommand();
            using var settings = db.GetResultSetForTable(command, SettingsTableMapper.TableName);
            var record = db.GetUpdatableRecord(settings);
            Assert.True(record.ToSettableRecord().TrySetString("Name", "Units"));
            db.InsertUpdatableRecord(settings, record);
        });

        using var command = db.GetTableDirectCommand();
        // Looks the row up by primary key after its transaction has committed.
        using var settings = db.GetMatchingResultSet(command, SettingsTableMapper.TableName, SettingsTableMapper.PrimaryKey, "Units");
        Assert.True(settings.Read());
    }

    public void Dispose()
    {
        File.Delete(_file);
    }

    /// <summary>
    /// The column list for creation joins the schema statements of both mappers into one list.
    /// </summary>
    private SettingsDatabase CreateDatabase()
        => new SqlCeDatabaseCreator().CreateDatabase<SettingsDatabase>(
            _file, StringDataTableMapper.GetTableSchema().Concat(SettingsTableMapper.GetTableSchema()).ToList());

    private void SaveSetting(SettingsDatabase db, string name, string value)
    {
        using var command = db.GetTableDirectCommand();
        using var strings = db.GetResultSetForTable(command, StringDataTableMapper.TableName);
        var record = db.GetUpdatableRecord(strings);
        _stringData.FillRecord(record.ToSettableRecord(), value, null);
        db.InsertUpdatableRecord(strings, record);

        // GetId reads the new row's id from the same result set that the insert just used.
        InsertSetting(db, name, _stringData.GetId(strings));
    }

    private void InsertSetting(SettingsDatabase db, string name, int stringId)
    {
        using var command = db.GetTableDirectCommand();
        using var settings = db.GetResultSetForTable(command, SettingsTableMapper.TableName);
        var record = db.GetUpdatableRecord(settings);
        _settings.FillRecord(record.ToSettableRecord(), name, stringId);
        db.InsertUpdatableRecord(settings, record);
    }

    /// <summary>
    /// Returns null when either the setting or the string row it refers to is missing.
    /// </summary>
    private string? ReadSetting(SettingsDatabase db, string name)
    {
        using var command = db.GetTableDirectCommand();
        using var settings = db.GetMatchingResultSet(command, SettingsTableMapper.TableName, SettingsTableMapper.PrimaryKey, name);
        if (!settings.Read())
        {
            return null;
        }

        using var stringCommand = db.GetTableDirectCommand();
        using var strings = db.GetMatchingResultSet(
            stringCommand, StringDataTableMapper.TableName, StringDataTableMapper.PrimaryKey, _settings.GetStringDataId(settings)!);
        return strings.Read() ? _stringData.GetStringData(strings) : null;
    }

    private sealed class SettingsDatabase(string fileName) : SqlCeDatabase(fileName)
    {
        protected override SchemaUpdateList GetAvailableUpdates()
            => new()
            {
                SchemaUpdates =
                {
                    new SchemaUpdate(new SchemaVersion(1, 0), new SchemaVersion(1, 1), "ALTER TABLE [Settings] ADD [Modified] datetime NULL;\r\nGO")
                }
            };

        /// <summary>
        /// Update runs only when CanUpdate reports that an update is available.
        /// </summary>
        protected override void VerifyTables()
        {
            if (CanUpdate())
            {
                Update();
            }
        }
    }
}
