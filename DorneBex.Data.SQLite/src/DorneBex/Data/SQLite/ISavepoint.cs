/*
 * Contract for a named savepoint that commits, rolls back or nests.
 */
namespace DorneBex.Data.SQLite;

public interface ISavepoint : IAsyncDisposable
{
    string Name { get; }

    ValueTask Commit();

    ValueTask Rollback();

    ValueTask<ISavepoint> CreateNestedSavepoint();
}
