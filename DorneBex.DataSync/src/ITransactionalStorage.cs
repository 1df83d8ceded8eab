namespace DorneBex.DataSync;

/// <summary>
/// datastorage that supports discrete, potentially-asynchronous transactions
/// </summary>
public interface ITransactionalStorage
{
    /// <summary>
    /// Count of transactions that have been requested but have not yet finished running.
    /// </summary>
    int PendingTransactions { get; }

    /// <summary>
    /// performs the provided action within a datastorage transaction. The
    /// result of the provided action will determine if the transaction is
    /// committed or rolled back. The user-provided action will be processed
    /// in series
    /// </summary>
    ValueTask DoInTransaction(Func<CancellationToken, ValueTask<TransactionCompletionBehavior>> action, CancellationToken cancellationToken);
}
