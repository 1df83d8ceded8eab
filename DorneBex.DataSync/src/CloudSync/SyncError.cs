using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace DorneBex.DataSync.CloudSync;

/// <summary>
/// Pairs a push error with the result chosen for it, so the item can be discarded afterwards.
/// </summary>
public class SyncError
{
    public string ItemId { get; }
    public TableOperationError Error { get; }
    public HandleSyncErrorResult Result { get; }
    public ISynchronizableDataStorage Storage { get; }

    public bool ContinuePush => Result.AllowPushContinuation;
    /// <summary>
    /// Is null for Handled, Requeue and Retry, which set no message.
    /// </summary>
    public string Message => Result.FatalErrorMessage;

    public SyncError(
        string itemId,
        TableOperationError error,
        HandleSyncErrorResult result,
        ISynchronizableDataStorage storage)
    {
        ItemId = itemId;
        Error = error;
        Result = result;
        Storage = storage;
    }

    /// <summary>
    /// Exception Safety for discarding an item. We will check for the condition where an item is already discarded,
    /// but this prevents an error where the SQLite.Net exception is thrown. Then any further development work is impossible.
    /// Datasync Client Is Based on SQLite.Net to Facilitate Storage.
    /// Additionally the Datasync SqliteStore Client Isn't Using Proper Exception Types, So We Will search for a message.
    /// </summary>
    public async Task SafeCancelAndDiscardItemAsync()
    {
        ILogger logger = Storage.Logger;
        var transactionActive = false;
        try
        {
            logger.LogDebug("Attempting to safely discard " + ItemId + " locally");
            // Explicit BEGIN/COMMIT wraps the discard so a failure part-way can be rolled back as
            // a whole.
            await Storage.ExecuteQueryAsync(Error.TableName, "BEGIN", null);
            // Set only after BEGIN succeeds, so the finally block never rolls back a transaction
            // that was never opened.
            transactionActive = true;
            await Error.CancelAndDiscardItemAsync();
            await Storage.ExecuteQueryAsync(Error.TableName, "COMMIT", null);
            transactionActive = false;
            logger.LogWarning("Safely discarded " + Error.TableName + " " + ItemId);
        }
        catch (Exception e) when (e is SQLiteException || e.InnerException is SQLiteException)
        {
            logger.LogWarning(e, "Failed to discard item being pushed");
            if (transactionActive)
                await Storage.ExecuteQueryAsync(Error.TableName, "ROLLBACK", null);
            // Cleared before rethrowing so the finally block does not issue a second ROLLBACK.
            transactionActive = false;
            throw;
        }
        catch (InvalidOperationException e) when (e.Message.Contains("operation has been updated"))
        {
            UintaDataType type = Error.TableName.FromTableName();
            bool existsLocally = await Storage.Exists(type, ItemId);
            // Swallowed only when the item is already gone locally; otherwise rethrown. In the
            // swallowed case transactionActive is still true, so the finally block rolls back.
            if (!existsLocally)
                logger.LogWarning("Item was already discarded");
            else
            {
                throw;
            }
        }
        finally
        {
            // Reached only when an exception escaped neither catch, or after the swallowed case;
            // an open transaction would leave the database locked.
            if (transactionActive)
            {
                logger.LogWarning("Rolling back transaction to prevent leaving the database locked");
                await Storage.ExecuteQueryAsync(Error.TableName, "ROLLBACK", null);
            }
        }
    }
}
