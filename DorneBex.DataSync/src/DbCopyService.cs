/*
 * Copies a local project database into a newly created one, one table at a time, and passes every
 * row through the destination's batch upsert or insert calls. CopyDBAndRecreateTheOperationsQueue
 * opens the source and creates the target, runs MigrateTable for each entity type in a fixed
 * order, then runs MigrateAttachments, and finally marks every attachment as not uploaded. Both
 * wrappers give GenericMigration a paging fetch delegate and a batch write delegate.
 * GenericMigration pages through the source by skip and take, rewrites project user roles, drops
 * the project_id setting, buffers items and flushes them in batches, and reports progress through
 * the optional callback.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.DataSync;

public static partial class DbCopyService
{
    /// <summary>
    /// Both storages are described with the template's name, color and icon and the user's id, and
    /// each path's directory serves as the storage directory. Tables are copied in the order below
    /// with attachments last, and cancellation is observed between flushed batches.
    /// </summary>
    public static async Task CopyDBAndRecreateTheOperationsQueue(DatabaseCopyInformation copyInformation, int batchSize, ILogger logger, CancellationToken token, Action<DatabaseCopyProgressInformation>? progressUpdate = null)
    {
        var oldStorage = new DataStorage(logger);
        var oldDBInfo = new LocalStorageInfo(copyInformation.TemplateInfo.Name, "", "", true, copyInformation.SourcePath, copyInformation.User.Id, copyInformation.TemplateInfo.Color, copyInformation.TemplateInfo.Icon, Path.GetDirectoryName(copyInformation.SourcePath)!);
        await oldStorage.Open(oldDBInfo, copyInformation.User);

        var newStorage = new DataStorage(logger);
        var newDBInfo = new LocalStorageInfo(copyInformation.TemplateInfo.Name, "", "", true, copyInformation.TargetPath, copyInformation.User.Id, copyInformation.TemplateInfo.Color, copyInformation.TemplateInfo.Icon, Path.GetDirectoryName(copyInformation.TargetPath)!);
        await newStorage.Create(newDBInfo, copyInformation.User, null, true);
        try
        {
            await MigrateTable<ProjectUserEntity>(oldStorage, newStorage, batchSize, token, progressUpdate);
            await MigrateTable<RecordTypeEntity>(oldStorage, newStorage, batchSize, token, progressUpdate);
            await MigrateTable<TraitEntity>(oldStorage, newStorage, batchSize, token, progressUpdate);
            await MigrateTable<RecordTypeTraitEntity>(oldStorage, newStorage, batchSize, token, progressUpdate);
            await MigrateTable<TemplateDataEntity>(oldStorage, newStorage, batchSize, token, progressUpdate);
            await MigrateTable<SettingEntity>(oldStorage, newStorage, batchSize, token, progressUpdate);
            await MigrateTable<RecordEntity>(oldStorage, newStorage, batchSize, token, progressUpdate);
            await MigrateTable<LinkEntity>(oldStorage, newStorage, batchSize, token, progressUpdate);
            await MigrateAttachments(oldStorage, newStorage, token, progressUpdate);
            // mark all attachments as not uploaded
            newStorage.ExecuteNonQuery("Update uinta_attachment Set isUploaded = false;");
        }
        finally
        {
            oldStorage.Dispose();
            newStorage.Dispose();
        }
    }

    /// <summary>
    /// Copies one entity table by reading pages through FetchEntities and upserting them into
    /// the destination with their operations queued.
    /// </summary>
    private static async Task MigrateTable<T>(DataStorage source, DataStorage destination, int batchSize, CancellationToken token, Action<DatabaseCopyProgressInformation>? progressUpdate = null) where T : UintaEntityBase
    {
        // The table name comes from the entity type's data type. It is used both for the source
        // row count and for the progress label.
        await GenericMigration<T>(source,
            destination,
            typeof(T).GetDataType().ToTableName(),
            batchSize,
            (skip, take) => source.FetchEntities<T>(skip, take),
            items => destination.BatchUpsertEntities(items),
            token,
            progressUpdate);
    }

    /// <summary>
    /// Copies the attachments with their data, a page at a time.
    /// </summary>
    private static async Task MigrateAttachments(DataStorage source, DataStorage destination, CancellationToken token, Action<DatabaseCopyProgressInformation>? progressUpdate = null)
    {
        // The batch size is fixed at 20, so the caller's batchSize does not apply to attachments.
        const int attachmentBatchSize = 20;
        await GenericMigration<Attachment>(source,
            destination,
            SqlConstants.Tables.Attachment,
            attachmentBatchSize,
            (skip, take) => source.GetAttachments(skip, take),
            attachments => destination.BatchInsert(attachments),
            token,
            progressUpdate);
    }

    /// <summary>
    /// Counts the table's rows, then fetches pages of batchSize at skip batchSize times the page
    /// number until that many items have been seen. Items are buffered and handed to
    /// batchInsertFunction each time the buffer fills, and once more for any remainder.
    /// </summary>
    private static async Task GenericMigration<T>(DataStorage source,
        DataStorage destination,
        string tableName,
        int batchSize,
        Func<int, int, IAsyncEnumerable<T>> fetchFunction,
        Func<IEnumerable<T>, Task> batchInsertFunction,
        CancellationToken token,
        Action<DatabaseCopyProgressInformation>? progressUpdate = null) where T : class
    {
        var readableTableName = SqlConstants.TableNameToHumanReadableName(tableName);
        // Foreign keys stay off while this table's rows arrive and are switched back on after the
        // last flush.
        destination.SwitchForeignKeys(false);
        var batchedItems = new List<T>();
        // get the amount of records in the database
        var count = await source.GetLocalCount(tableName);
        // Caps the row count at int.MaxValue so the cast to int cannot wrap.
        var totalCount = (int)Math.Min(count, int.MaxValue);
        var itemCount = 0;
        var currentBatchNumber = 0;
        progressUpdate?.Invoke(new DatabaseCopyProgressInformation(readableTableName, itemCount, totalCount));
        // The loop ends only when itemCount reaches the count, so every fetched item must be
        // counted, skipped ones included. Example: a count of 250 with batchSize 100 reads pages
        // at skip 0, 100 and 200. If the source yields only 240 rows, the next skip (300) exceeds
        // 250 and the check below throws.
        while (itemCount < totalCount)
        {
            // get the next batch of records
            if ((currentBatchNumber * batchSize) > totalCount)
            {
                // this is some kind of boundary condition that will cause an infinite loop if not handled
                throw new InvalidOperationException("Failed to fetch all items in table");
            }
            await foreach (var entity in fetchFunction(batchSize * currentBatchNumber, batchSize))
            {
                // This item is counted but never buffered, so it is not written to the
                // destination.
                if (entity is SettingEntity setting && setting.Key == "project_id")
                {
                    // skip setting the project id, it will be set on project creation
                    itemCount++;
                    continue;
                }

                // Each copied user is rebuilt. The user whose email equals the destination's
                // current user email becomes Owner, and every other user becomes Invitee, stored
                // as the enum's name.
                if (entity is ProjectUserEntity user)
                {
                    // update the Role
                    if (user.Email != destination.CurrentUser?.Email)
                    {
                        user = new ProjectUserEntity(user.Id, user.Name, user.Email, Role.Invitee.ToString());
                    }
                    else
                    {
                        user = new ProjectUserEntity(user.Id, user.Name, user.Email, Role.Owner.ToString());
                    }

                    // Matches back to T because the rebuilt user is typed as ProjectUserEntity
                    // while the buffer holds T.
                    if (user is T userEntity)
                    {
                        batchedItems.Add(userEntity);
                    }
                }
                else
                {
                    batchedItems.Add(entity);
                }

                // The buffer is cleared after each flush, so this fires when it holds exactly
                // batchSize items. Skipped settings add nothing, so flushes need not line up with
                // fetched pages.
                if (batchedItems.Count % (batchSize) == 0)
                {
                    // Cancellation is checked only here and before the final flush.
                    token.ThrowIfCancellationRequested();
                    progressUpdate?.Invoke(new DatabaseCopyProgressInformation(readableTableName, itemCount, totalCount));
                    await batchInsertFunction(batchedItems);
                    batchedItems.Clear();
                }

                itemCount++;
            }
            currentBatchNumber++;
        }
        // Writes the remainder. For example, 250 rows with batchSize 100 leaves 50 here.
        if (batchedItems.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            await batchInsertFunction(batchedItems);
        }

        destination.SwitchForeignKeys(true);
    }
}

/// <summary>
/// The database at SourcePath is opened and a new one is created at TargetPath.
/// </summary>
public record DatabaseCopyInformation(string SourcePath, string TargetPath, TemplateInfo TemplateInfo, IProjectUser User);
public record DatabaseCopyProgressInformation(string TableName, int Completed, int Total);
