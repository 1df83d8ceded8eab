/*
 * Tests that a database file made by SQLiteDatabaseCreator keeps rows written in a committed
 * transaction and drops those of one whose work threw, whether on its own or nested inside
 * another. Each test gets its own temporary file, and SavepointHelper is given a factory that
 * opens a TestSavepoint on the pool's connection. The tests expect the work's exception to reach
 * the caller and the work's row to be gone. Dispose clears SQLite's connection pools before
 * deleting the file, since a pooled connection could still hold it open.
 */
using System.Data.SQLite;
using DorneBex.Data.Schema;
using DorneBex.Data.SQLite;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorneBex.Data.SQLite.Tests;

public sealed class SQLiteDatabaseTests : IDisposable
{
    /// <summary>
    /// The GUID gives each test its own file, because xUnit runs every test on a new instance.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"dornebex-{Guid.NewGuid():N}.db");

    [Fact]
    public async Task CreatedDatabaseKeepsCommittedRowsAndRollsBackAFailedSavepoint()
    {
        // This block disposes the first database before reopening the file, so the later read
        // shows what reached the file rather than what an open connection sees.
        using (var db = new SQLiteDatabaseCreator().CreateDatabase<ItemDatabase>(_file, new[] { "CREATE TABLE Item (Name TEXT NOT NULL);" }))
        {
            db.Open();
            var helper = CreateHelper(db);

            await helper.DoInTransaction(_ => Insert(db, "kept", true), default);
            // The work writes "lost" and then throws, so the row is removed only if the savepoint
            // is rolled back.
            await Assert.ThrowsAsync<InvalidOperationException>(async () =>
                await helper.DoInTransaction(_ => Insert(db, "lost", throws: true), default));
        }

        using var reopened = new ItemDatabase(_file);
        reopened.Open();
        Assert.True(File.Exists(_file));
        Assert.Equal(new[] { "kept" }, ReadNames(reopened));
    }

    [Fact]
    public async Task FailedNestedSavepointRollsBackOnlyItsOwnWork()
    {
        using var db = new SQLiteDatabaseCreator().CreateDatabase<ItemDatabase>(_file, new[] { "CREATE TABLE Item (Name TEXT NOT NULL);" });
        db.Open();
        var helper = CreateHelper(db);

        // The outer work catches the inner failure through the assertion and returns normally, so
        // it should commit "outer" while the inner "inner" row is undone.
        await helper.DoInTransaction(async ct =>
        {
            await Insert(db, "outer", true);
            await Assert.ThrowsAsync<InvalidOperationException>(async () =>
                await helper.DoInTransaction(_ => Insert(db, "inner", throws: true), ct));
            return true;
        }, default);

        Assert.Equal(new[] { "outer" }, ReadNames(db));
        // Zero pending transactions means neither the failed inner savepoint nor the outer one is
        // left open.
        Assert.Equal(0, helper.PendingTransactions);
    }

    public void Dispose()
    {
        SQLiteConnection.ClearAllPools();
        File.Delete(_file);
    }

    /// <summary>
    /// Every call opens a savepoint named sp. SQLite accepts repeated savepoint names, and RELEASE
    /// or ROLLBACK TO act on the most recent one with that name.
    /// </summary>
    private static SavepointHelper CreateHelper(ItemDatabase db)
        => new(() => new ValueTask<ISavepoint?>(TestSavepoint.Create(db.ConnectionPool!.Connection, "sp")), NullLogger.Instance);

    /// <summary>
    /// The row is written before the throw, so a failure leaves a real change that only the
    /// rollback can remove.
    /// </summary>
    private static ValueTask<bool> Insert(ItemDatabase db, string name, bool result = false, bool throws = false)
    {
        using (var command = db.GetTextCommand())
        {
            command.CommandText = "INSERT INTO Item (Name) VALUES (@name);";
            command.Parameters.AddWithValue("@name", name);
            command.ExecuteNonQuery();
        }

        return throws ? throw new InvalidOperationException("Failed after writing " + name) : new ValueTask<bool>(result);
    }

    private static List<string> ReadNames(ItemDatabase db)
    {
        using var command = db.GetTextCommand();
        // Ordering by rowid returns the rows in insertion order, so the expected lists can be
        // compared element by element.
        command.CommandText = "SELECT Name FROM Item ORDER BY rowid;";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    /// <summary>
    /// The schema members return null or do nothing, and the tests here call none of them.
    /// </summary>
    private sealed class ItemDatabase(string fileName) : SQLiteDatabase(fileName)
    {
        public override SchemaVersion GetProvisionedSchemaVersion() => null!;

        public override SchemaVersion GetSchemaVersion() => null!;

        public override void SetProvisionedSchemaVersion(SchemaVersion schemaVersion)
        {
        }

        protected override SchemaUpdateList GetAvailableUpdates() => null!;

        protected override void SetSchemaVersion(SchemaVersion schemaVersion)
        {
        }
    }

    /// <summary>
    /// A SQLite savepoint on one connection, as the storages that use SavepointHelper write them.
    /// </summary>
    private sealed class TestSavepoint(SQLiteConnection connection, string name) : ISavepoint
    {
        /// <summary>
        /// Set to 1 by whichever of Commit or Rollback runs first, so only one of them issues SQL.
        /// This means a DisposeAsync after a Commit does not roll back.
        /// </summary>
        private int _handled;
        /// <summary>
        /// Counts nested savepoints so each gets a distinct name: sp_1, sp_2 and so on.
        /// </summary>
        private int _nested;

        public string Name { get; } = name;

        public static ISavepoint Create(SQLiteConnection connection, string name)
        {
            Execute(connection, $"SAVEPOINT {name};");
            return new TestSavepoint(connection, name);
        }

        public ValueTask Commit()
        {
            if (Interlocked.Exchange(ref _handled, 1) == 0)
            {
                Execute(connection, $"RELEASE {Name};");
            }

            return default;
        }

        public ValueTask Rollback()
        {
            if (Interlocked.Exchange(ref _handled, 1) == 0)
            {
                // In SQLite, ROLLBACK TO undoes the work but leaves the savepoint on the stack, so
                // RELEASE follows to remove it.
                Execute(connection, $"ROLLBACK TO {Name}; RELEASE {Name};");
            }

            return default;
        }

        public ValueTask<ISavepoint> CreateNestedSavepoint()
            => new(Create(connection, $"{Name}_{Interlocked.Increment(ref _nested)}"));

        /// <summary>
        /// Disposing a savepoint that was neither committed nor rolled back rolls it back.
        /// </summary>
        public ValueTask DisposeAsync()
            => Rollback();

        private static void Execute(SQLiteConnection connection, string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }
}
