/*
 * Serializes transactions over a savepoint factory. The outermost call in an async flow takes a
 * one-slot semaphore and creates a savepoint. A call made from inside a running action finds the
 * ambient savepoint and opens a nested one instead. The action's boolean result picks commit or
 * rollback, and any exception rolls back and is rethrown. Only the outermost call releases the
 * semaphore and raises TransactionCompleted.
 */
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;

namespace DorneBex.Data.SQLite;

internal class SavepointHelper(Func<ValueTask<ISavepoint>> savePointCreator, ILogger logger) {
    /// <summary>
    /// Static, so it is shared by every helper instance, but AsyncLocal keeps a separate value per
    /// async flow. It lets a nested call skip the semaphore, which its outer call already holds and
    /// would otherwise wait on forever.
    /// </summary>
    private static readonly AsyncLocal<ISavepoint?> ActiveSavepoint = new();
    private readonly Func<ValueTask<ISavepoint>> _savePointCreator = savePointCreator ?? throw new ArgumentNullException(nameof(savePointCreator));
    private readonly ILogger _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    /// <summary>
    /// One slot, so at most one outermost transaction runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _transactionSemaphore = new(1, 1);
    /// <summary>
    /// Counts calls currently inside DoInTransaction, nested and waiting ones included, and is
    /// changed only through Interlocked.
    /// </summary>
    private int _pendingTransactions;

    public event EventHandler? TransactionCompleted;

    public int PendingTransactions => _pendingTransactions;

    public bool TransactionInProgress => ActiveSavepoint.Value != null;

    /// <summary>
    /// The action returns true to commit and false to roll back. Example: an outer call and one
    /// nested call inside its action raise the count to 2. The nested call's outer finally drops it
    /// to 1, and the outer call's inner finally drops it to 0 before the event fires.
    /// </summary>
    public async ValueTask DoInTransaction(Func<CancellationToken, ValueTask<bool>> action, CancellationToken cancellationToken) {
        if (action == null) {
            throw new ArgumentNullException(nameof(action));
        }

        _ = Interlocked.Increment(ref _pendingTransactions);
        // Set by whichever path has already decremented, so the count drops exactly once per call.
        var decremented = false;

        try {
            var ownsSemaphore = false;
            var activeSavePoint = ActiveSavepoint.Value;
            ISavepoint savepoint;

            // Determine if a nested savepoint should be used
            if (activeSavePoint != null) {
                savepoint = await activeSavePoint.CreateNestedSavepoint();
                _logger.LogDebug("Starting nested savepoint {Nested} for savepoint {Savepoint}",
                    savepoint.Name, activeSavePoint.Name);

            } else {
                // If the semaphore cannot be entered (by being swapped into the locked status),
                // defer until the semaphore can be entered..
                var lockedImmediate = await _transactionSemaphore.WaitAsync(0, cancellationToken);
                // The zero-timeout attempt only decides whether to log a deferral. The second wait
                // blocks until the holder releases, or throws on cancellation.
                if (!lockedImmediate) {
                    _logger.LogDebug("Transaction deferred; waiting for completion of existing transaction");
                    await _transactionSemaphore.WaitAsync(cancellationToken);
                }

                // Start a transaction context
                ownsSemaphore = true;

                // Start the savepoint (because no savepoint currently exists)
                try {
                    savepoint = await _savePointCreator();
                    _logger.LogDebug("Starting transaction context");
                    _logger.LogDebug("Starting savepoint {Savepoint}", savepoint.Name);
                } catch (SQLiteException ex) {
                    // Error starting the transaction
                    _logger.LogWarning(ex, "Failed to start transaction context due to sqlite error {SqliteError}", ex.SqliteMessage);

                    // The semaphore is held but the savepoint block is never reached, so the count
                    // and the semaphore are given back here before rethrowing.
                    Interlocked.Decrement(ref _pendingTransactions);
                    decremented = true;
                    _transactionSemaphore.Release();
                    throw;
                } catch (Exception ex) {
                    // Error starting the transaction
                    _logger.LogWarning(ex, "Failed to start transaction context due to error");

                    Interlocked.Decrement(ref _pendingTransactions);
                    decremented = true;
                    _transactionSemaphore.Release();
                    throw;
                }
            }

            await using (savepoint) {
                try {
                    // Published only for the action's duration, so calls made from inside it take
                    // the nested branch.
                    ActiveSavepoint.Value = savepoint;

                    // Execute the message within the savepoint
                    if (await action(cancellationToken)) {
                        _logger.LogDebug("Releasing savepoint {Savepoint}", savepoint.Name);
                        await savepoint.Commit();

                    } else {
                        // Rollback the transaction (as per request)
                        _logger.LogWarning("Rolling back savepoint {Savepoint} as requested", savepoint.Name);
                        await savepoint.Rollback();
                    }
                } catch (SQLiteException ex) {
                    // Do a rollback now
                    _logger.LogWarning(ex, "Rolling back savepoint {Savepoint} due to sqlite error {SqliteError}",
                        savepoint.Name, ex.SqliteMessage);
                    try {
                        // A failing rollback is only logged, so the caller sees the original
                        // exception.
                        await savepoint.Rollback();
                    } catch (SQLiteException rollbackEx) {
                        _logger.LogWarning(rollbackEx, "Rollback of savepoint {SavePoint} failed due to sqlite error {SqliteError}",
                            savepoint.Name, rollbackEx.SqliteMessage);
                    } catch (Exception rollbackEx) {
                        _logger.LogWarning(rollbackEx, "Rollback of savepoint {SavePoint} failed due to error", savepoint.Name);
                    }

                    throw; // main exception thrown

                } catch (Exception ex) {
                    // Do a rollback now
                    _logger.LogWarning(ex, "Rolling back savepoint {Savepoint} due to error", savepoint.Name);
                    try {
                        await savepoint.Rollback();
                    } catch (SQLiteException rollbackEx) {
                        _logger.LogWarning(rollbackEx, "Rollback of savepoint {SavePoint} failed due to sqlite error {SqliteError}",
                            savepoint.Name, rollbackEx.SqliteMessage);
                    } catch (Exception rollbackEx) {
                        _logger.LogWarning(rollbackEx, "Rollback of savepoint {SavePoint} failed due to error", savepoint.Name);
                    }

                    throw; // main exception thrown

                } finally {
                    // Reset ambient state
                    ActiveSavepoint.Value = default;

                    // Complete the transaction
                    if (ownsSemaphore) {
                        _logger.LogDebug("Completing transaction context");

                        Interlocked.Decrement(ref _pendingTransactions);
                        decremented = true;
                        _transactionSemaphore.Release();

                        // Raised after the release, so a handler can start a new transaction
                        // without blocking on this one.
                        TransactionCompleted?.Invoke(this, EventArgs.Empty);
                    }
                }
            }

        } finally {
            // Covers nested calls and cancellation while waiting for the semaphore.
            if (!decremented) {
                Interlocked.Decrement(ref _pendingTransactions);
            }
        }
    }
}
