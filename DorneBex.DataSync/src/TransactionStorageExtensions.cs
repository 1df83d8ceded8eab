using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.DataSync;

/// <summary>
/// Extensions used from existing apps to implement the primarily sqlite based architecture with convenience methods 
/// to make the tx calls simpler while using more robust changes to the underlying library to be more resilient
/// </summary>
public static class TransactionStorageExtensions
{
    /// <summary>
    /// True while at least one transaction is open on this storage.
    /// </summary>
    public static bool HasPendingTransaction(this ITransactionalStorage transactionalStorage) =>
        transactionalStorage.PendingTransactions > 0;

    /// <summary>
    /// Wraps an action that returns nothing so it always commits when it completes without
    /// throwing.
    /// </summary>
    public static async ValueTask DoInTransaction(this ITransactionalStorage transactionalStorage,
       Func<CancellationToken, ValueTask> action, CancellationToken cancellationToken)
    {
        await transactionalStorage.DoInTransaction(async ct =>
        {
            await action(ct);
            return TransactionCompletionBehavior.Commit;
        }, cancellationToken);
    }

    /// <summary>
    /// The captured result is returned after the storage call finishes; when the action throws,
    /// that exception propagates and no result is returned.
    /// </summary>
    public static async ValueTask<T> DoInTransaction<T>(this ITransactionalStorage transactionalStorage,
        Func<CancellationToken, ValueTask<T>> action, CancellationToken cancellationToken)
    {
        var result = default(T); //Hold onto this value of if needed.

        await transactionalStorage.DoInTransaction(async ct =>
        {
            result = await action(ct);
            return TransactionCompletionBehavior.Commit;
        }, cancellationToken);

        return result!;
    }

    /// <summary>
    /// The action picks commit or rollback itself; its value is returned either way, so a
    /// rolled-back call can still yield a result.
    /// </summary>
    public static async ValueTask<T> DoInTransaction<T>(this ITransactionalStorage transactionalStorage,
        Func<CancellationToken, ValueTask<(T result, TransactionCompletionBehavior behavior)>> action, CancellationToken cancellationToken)
    {
        var result = default(T); //Hold onto this value of if needed.

        await transactionalStorage.DoInTransaction(async ct =>
        {
            var (r, b) = await action(ct);
            result = r;
            return b;
        }, cancellationToken);

        return result!;
    }
}
