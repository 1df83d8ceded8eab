/*
 * Extension helpers for the local project database: opening a file read-only, pruning cached
 * attachment rows, inserting or updating model objects singly or in batches, and stripping sync
 * state from a database before export. The mutable Upsert converts each object to its immutable
 * form and passes it to the storage. The batch overloads route every item through a single-item
 * Upsert inside one DoInTransaction call. CleanForExport first opens the target file on the
 * storage when it is not already active, so the later statements run against that file.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync;

public static class DataStorageExtensions
{
    /// <summary>
    /// Gets the read-only storage description and user for the given file and project from
    /// LocalStorageInfo, then opens the storage with that pair; the returned task completes when
    /// Open does.
    /// </summary>
    public static Task OpenReadonly(this DataStorage storage, string filepath, string projectId)
    {
        var (info, userInfo) = LocalStorageInfo.GetLocalReadonlyInfo(filepath, projectId);
        
        return storage.Open(info, userInfo);
    }
    
    /// <summary>
    /// Removes cached attachment data from the local sqlite database.
    /// </summary>
    public static async Task<bool> ClearAttachmentCache(this ISynchronizableDataStorage storage)
    {
        var logger = storage.Logger;
        logger.LogWarning("User requested to clear attachment cache");
        
        // Stays false unless the count query finds rows or the storage is offline-only. If the
        // count fails, the method returns false before anything is deleted.
        var hasPendingAttachments = false;
        try
        {
            if (!storage.IsOfflineOnly)
            {
                // Pending uploads are only counted when the storage syncs; offline-only storage
                // treats its attachments as pending, so rows not uploaded are kept.
                var countResults =
                    await storage.ExecuteQueryAsync("Attachment", "select count(*) from Attachment where IsUploaded = 0");
                // The single row's count(*) column picks the branch: for example, 3 rows not yet
                // uploaded give true, so only uploaded rows are deleted below.
                hasPendingAttachments = countResults.First().Value<long>("count(*)") > 0;
            }
            else
            {
                hasPendingAttachments = true;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to determine pending attachment upload count");
            return false;
        }

        // With pending rows, only uploaded attachments are removed; otherwise every row goes.
        // Errors from these deletes are not caught and reach the caller.
        if (hasPendingAttachments)
        {
            logger.LogWarning("Deleting all locally cached uploaded attachments");
            _ = await storage.ExecuteQueryAsync("Attachment", $"delete from Attachment where IsUploaded = 1");
        }
        else
        {
            logger.LogWarning("Deleting all attachments");
            _ = await storage.ExecuteQueryAsync("Attachment", "DELETE FROM Attachment;");
        }
        
        // Deleting rows leaves the freed pages in the file; VACUUM rebuilds the database so its
        // size on disk shrinks.
        _ = await storage.ExecuteQueryAsync("Attachment", "VACUUM 'main';");
        
        return true;
    }
    
    /// <summary>
    /// An object whose Original is active goes straight to Update. A null or inactive Original
    /// falls through to the storage's Upsert with the immutable copy.
    /// </summary>
    public static async Task Upsert<T>(this ISynchronizableDataStorage storage, T data)
        where T :  IMutableUintaObject
    {
        if (data.Original?.IsActive == true)
        {
            var immutableObject = data.ToImmutableObject();
            await storage.Update(immutableObject);    
        }
        else
        {
            await storage.Upsert(data.ToImmutableObject());    
        }
    }        
    
    public static async Task Upsert<T>(this ISynchronizableDataStorage storage, IEnumerable<T> data)
        where T : IMutableUintaObject
    {
        // The loop runs inside one transaction so the batch is applied as a unit. The lambda's
        // transaction argument is ignored, and each item goes through the single-item Upsert.
        await storage.DoInTransaction(async _ =>
        {
            foreach (var item in data)
            {
                await storage.Upsert(item);
            }
        }, CancellationToken.None);
    }
    
    public static async Task Upsert<T>(this IDataStorage storage, IEnumerable<T> data)
        where T : UintaObject
    {
        // Same batching as the mutable overload, but for immutable objects passed to the storage
        // as they are.
        await storage.DoInTransaction(async _ =>
        {
            foreach (var item in data)
            {
                await storage.Upsert(item);
            }
        }, CancellationToken.None);
    }
    
    public static async Task Upsert<T>(this IDataStorage storage, T data)
        where T :  UintaObject
    {
        // One lookup by entity type and id decides between Update and Insert; the check and the
        // write are separate calls.
        var entityExists = await storage.Exists(data.EntityType, data.Id);

        // ReSharper disable once UseNegatedPatternMatching
        if (entityExists)
        {
            await storage.Update(data).ConfigureAwait(false);    
        }
        else
        {
            await storage.Insert(data).ConfigureAwait(false);    
        }

    }
    
    public static async Task CleanForExport(this DataStorage storage, string filepath)
    {
        // When the file is not the active database, it is opened read-write with a placeholder
        // Admin user, so the cleaning statements have rights to modify it.
        if (storage.ActiveDatabasePath != filepath)
        {
            var name = Path.GetFileName(filepath);
            var info = new LocalStorageInfo(name, "", "", true, filepath, "", "", 0, null, null, "rw");
            await storage.Open(info,
                new ProjectUser("", "", "", Role.Admin));
        }

        if (string.IsNullOrEmpty(filepath))
        {
            return;
        }
        
        var fileInfo = new FileInfo(filepath);
        // Converts bytes to megabytes for logging: 5,242,880 bytes gives 5.00 mb.
        var sizeInMB = fileInfo.Length / (double)(1024 * 1024);

        storage.Logger.LogInformation($"Cleaning database for export. {fileInfo.Name} {sizeInMB:N2} mb");
        
        // A named savepoint groups the cleanup statements so a failure can undo all of them with
        // ROLLBACK TO.
        storage.ExecuteNonQuery("SAVEPOINT EXPORT_CLEAN;");

        try
        {
            // Marks every attachment as not uploaded, then drops the reference-layers and
            // project_id settings and the rows of the sync bookkeeping tables, so the exported
            // file keeps no sync state of its source project.
            storage.ExecuteNonQuery("Update uinta_attachment Set isUploaded = 0");

            storage.ExecuteNonQuery("DELETE FROM uinta_setting WHERE key = 'reference-layers';");

            storage.ExecuteNonQuery("DELETE FROM uinta_setting WHERE key = 'project_id';");

            storage.ExecuteNonQuery("DELETE FROM __operations;");

            storage.ExecuteNonQuery("DELETE FROM __errors");

            storage.ExecuteNonQuery("DELETE FROM __config");

            // Reads the file info again so the log shows the size after the deletes.
            fileInfo = new FileInfo(filepath);
            sizeInMB = fileInfo.Length / (double)(1024 * 1024);

            storage.Logger.LogInformation(
                $"Completed cleaning database for export. {sizeInMB:N2} mb {fileInfo.FullName}");
        }
        catch (Exception ex)
        {
            storage.Logger.LogError(ex, "Failed to clean project for export");
            storage.ExecuteNonQuery("ROLLBACK TO EXPORT_CLEAN");
            throw;
        }
        finally
        {
            // RELEASE runs on both paths, including after a rollback, to close the savepoint.
            storage.ExecuteNonQuery("RELEASE EXPORT_CLEAN;");
        }

        // VACUUM cannot run inside an open transaction, so it comes only after the savepoint is
        // released; it compacts the file after the deletes.
        storage.ExecuteNonQuery("VACUUM main");
    }
}
