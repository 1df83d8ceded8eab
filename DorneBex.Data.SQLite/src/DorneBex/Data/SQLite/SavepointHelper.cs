/*
 * Runs an async action inside a savepoint, allowing one outermost transaction at a time per helper
 * and detecting nesting through an ambient savepoint. The first call on an async flow takes the
 * helper's single-slot semaphore and gets a fresh savepoint from the supplied factory. Calls made
 * from within that action find the ambient savepoint and open a nested one on it instead of
 * waiting. The action's result picks commit or rollback, exceptions roll back and rethrow, and a
 * pending counter tracks callers from entry to exit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DorneBex.Data.SQLite
{
    public class SavepointHelper
    {
        /// <summary>
        /// Static, so the ambient savepoint is shared by every helper instance within one async
        /// flow rather than kept per instance.
        /// </summary>
        private static readonly AsyncLocal<ISavepoint?> ActiveSavepoint = new();
        private readonly ILogger _logger;
        private readonly Func<ValueTask<ISavepoint?>> _savePointCreator;
        /// <summary>
        /// Has only one slot. An outermost transaction holds it until its action finishes, which is
        /// why nested calls must not wait on it.
        /// </summary>
        private readonly SemaphoreSlim _transactionSemaphore = new(1, 1);
        /// <summary>
        /// Counts calls from entry until they finish, including those still waiting for the
        /// semaphore and nested ones. Each call decrements it exactly once, tracked by the
        /// decremented flag.
        /// </summary>
        private int _pendingTransactions;

        public SavepointHelper(
            Func<ValueTask<ISavepoint?>> savePointCreator,
            ILogger logger)
        {
            _savePointCreator = savePointCreator ?? throw new ArgumentNullException(nameof(savePointCreator));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public event EventHandler? TransactionCompleted;

        public int PendingTransactions => _pendingTransactions;

        public bool TransactionInProgress
            => ActiveSavepoint.Value is not null;

        public async ValueTask DoInTransaction(Func<CancellationToken, ValueTask<bool>> action, CancellationToken cancellationToken)
        {
            if (action is null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            Interlocked.Increment(ref _pendingTransactions);

            var decremented = false;

            try
            {
                var ownsSemaphore = false;
                var activeSavePoint = ActiveSavepoint.Value;
                ISavepoint savepoint;
                if (activeSavePoint is not null)
                {
                    savepoint = await activeSavePoint.CreateNestedSavepoint();
                    _logger.LogDebug("Starting nested savepoint {Nested} for savepoint {Savepoint}", savepoint.Name, activeSavePoint.Name);
                }
                else
                {
                    // Tries a zero-timeout wait first, so the deferral is logged only when another
                    // transaction actually holds the slot. A cancelled wait throws before
                    // ownsSemaphore is set, which leaves the decrement to the outer finally.
                    if (!await _transactionSemaphore.WaitAsync(0, cancellationToken))
                    {
                        _logger.LogDebug("Transaction deferred; waiting for completion of existing transaction");
                        await _transactionSemaphore.WaitAsync(cancellationToken);
                    }

                    ownsSemaphore = true;

                    try
                    {
                        savepoint = (await _savePointCreator())!;
                        _logger.LogDebug("Starting transaction context");
                        _logger.LogDebug("Starting savepoint {Savepoint}", savepoint.Name);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to start transaction context due to error");
                        // If the creator fails, both the count and the slot are undone here, and
                        // the flag stops the outer finally from decrementing a second time.
                        Interlocked.Decrement(ref _pendingTransactions);
                        decremented = true;
                        _transactionSemaphore.Release();

                        throw;
                    }
                }

                await using (savepoint)
                {
                    try
                    {
                        ActiveSavepoint.Value = savepoint;

                        // True commits; false rolls back without any exception reaching the
                        // caller.
                        if (await action(cancellationToken))
                        {
                            _logger.LogDebug("Releasing savepoint {Savepoint}", savepoint.Name);
                            await savepoint.Commit();
                        }
                        else
                        {
                            _logger.LogWarning("Rolling back savepoint {Savepoint} as requested", savepoint.Name);
                            await savepoint.Rollback();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Rolling back savepoint {Savepoint} due to error", savepoint.Name);

                        // A rollback failure is only logged, so the caller still sees the action's
                        // original exception.
                        try
                        {
                            await savepoint.Rollback();
                        }
                        catch (Exception rollbackException)
                        {
                            _logger.LogWarning(rollbackException, "Rollback of savepoint {SavePoint} failed due to error", savepoint.Name);
                        }

                        throw;
                    }
                    finally
                    {
                        ActiveSavepoint.Value = null;

                        // Only the outermost call releases the slot and raises
                        // TransactionCompleted. The event fires after commit, rollback or error
                        // alike, and before the using block disposes the savepoint.
                        if (ownsSemaphore)
                        {
                            _logger.LogDebug("Completing transaction context");

                            // ReSharper disable once MethodHasAsyncOverload
                            Interlocked.Decrement(ref _pendingTransactions);
                            decremented = true;
                            _transactionSemaphore.Release();
                            TransactionCompleted?.Invoke(this, EventArgs.Empty);
                        }
                    }
                }
            }
            finally
            {
                if (!decremented)
                {
                    Interlocked.Decrement(ref _pendingTransactions);
                }
            }
        }
    }
}
