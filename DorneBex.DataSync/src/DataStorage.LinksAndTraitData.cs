#if !(UNITY || WEBAPP)
using Humanizer;
#endif
using DorneBex.Data.SQLite;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace DorneBex.DataSync;

public partial class DataStorage : IDataStorage
{
    private async Task<bool> IsRelationshipTraitId(string traitId)
    {
        var trait = Cache.TryGetCacheObject<Trait>(UintaDataType.Trait, traitId);
        if (trait != null && trait.DataType == DataType.Link)
        {
            return true;
        }

        var traitEntityTest = await TraitTable.GetItemAsync(traitId);
        return traitEntityTest?.Type == DataType.Link;
    }

    private async Task UpdateLinks(Record record,
        Func<LinkEntity, Task>? onInsert = null,
        Func<LinkEntity, Task>? onReplace = null,
        Func<LinkEntity, Task>? onDelete = null)
    {
        if (record == null)
        {
            Logger.LogWarning("Record was null so links could not be updated");
            return;
        }

        var existingLinks = await LinkTable.Where(l => l.RecordId == record.Id).ToAsyncEnumerable().ToListAsync();
        foreach (var kv in record.TraitDataEntities)
        {
            var traitDataEntity = kv.Value;
            var index = 0;
            if (traitDataEntity.DataType == DataType.Link)
            {
                Cache.MapTraitDataId(record, traitDataEntity.Id);

                var linkTraitData = await Cache.GetOrCreate<LinkTraitData>(traitDataEntity, this);
                if (linkTraitData.Entity.Deleted)
                {
                    Logger.LogInformation($"All links have been deleted for {record.Id}:{kv.Key}");
                    continue;
                }

                var newTargetIds = new List<string>();
                foreach (var newTargetId in linkTraitData.Values)
                {
                    var link = new LinkEntity(kv.Key, record.Id, newTargetId, index) { Index = index };
                    var existingLink = existingLinks.FirstOrDefault(l => l.Id == link.Id);
                    if (existingLink != null)
                    {
                        if (existingLink != link)
                        {
                            Logger.LogDebug($"Updating link {link.Id} from '{record.Id}' to '{link.TargetRecordId}'");
                            existingLinks.Remove(existingLink);

                            if (onReplace != null)
                            {
                                await onReplace(link);
                            }
                            else
                            {
                                await LinkTable.ReplaceItemAsync(link);
                            }

                            Cache.Update(link, this);
                            var linkObject = await Cache.GetOrCreate<Link>(link, this);
                            await RaiseDataUpdated(linkObject);
                        }
                        else
                        {
                            existingLinks.Remove(link);
                        }
                    }
                    else
                    {
                        if (onInsert != null)
                        {
                            await onInsert(link);
                        }
                        else
                        {
                            try
                            {
                                Logger.LogDebug("Saving link from '" + record.Name + "' to " + link.TargetRecordId);
                                await LinkTable.InsertItemAsync(link);
                            }
                            catch (OfflineStoreException storeEx) when (storeEx.InnerException is Microsoft.Datasync.Client.SQLiteStore.SQLiteException ex)
                            {
                                Logger.LogError(ex, "Failed to update link due to: " + ex.SqliteMessage);
                                throw;
                            }

                        }

                        Cache.Update(link, this);
                        var linkObject = await Cache.GetOrCreate<Link>(link, this);
                        await RaiseDataInserted(linkObject);
                    }
                    index++;
                }
            }
        }

        // Remove any EXTRA persisted links because there are more existing links on disk than appear in this record data
        if (existingLinks.Count > 0)
        {
            Logger.LogDebug($"Record {record.Name} is being saved with {existingLinks.Count} links being removed");
            foreach (var linkEntity in existingLinks)
            {
                Logger.LogInformation("Removing link " + linkEntity.Id);
                var cached = Cache.TryGetCacheObject<Link>(UintaDataType.Link, linkEntity.Id);
                if (onDelete != null)
                {
                    await onDelete(linkEntity);
                }
                else
                {
                    await LinkTable.DeleteItemAsync(linkEntity);
                }

                if (cached != null)
                {
                    Cache.TryRemove(cached.ToKey());
                    await RaiseDataDeleted(cached);
                }
            }
        }
    }

    /// <summary>
    /// The trait data with the id and the record holding it; see GetTraitDataByIdAsync in
    /// DataStorage.TemplateAndTraitDataLookup.cs, which finds them through the cache and the record table.
    /// </summary>
    private async Task<(T traitData, Record record)> GetTraitDataById<T>(string id) where T : UintaObject
    {
        if (id == null)
        {
            return default;
        }

        return await GetTraitDataByIdAsync<T>(id);
    }

    /// <summary>
    /// The trait data of type <typeparamref name="T"/> with the id on the record; null, with a
    /// warning, when the record has none.
    /// </summary>
    private async Task<T> TraitData<T>(Record existingRecord, string traitDataId) where T : UintaObject
    {
        var traitDatas = await existingRecord.FetchTraitData(false);
        foreach (var td in traitDatas.Values)
        {
            if (td is T typed && typed.Id == traitDataId)
            {
                return typed;
            }
        }

        Logger.LogWarning($"Failed to find trait ID {traitDataId} of type {typeof(T)} on record {existingRecord.Id}");
        return default!;
    }

    public async Task DeleteTraitData(TraitDataBase traitData)
    {
        Logger.LogDebug("Deleting " + traitData.GetType().Name);

        traitData = traitData with
        {
            Entity = traitData.Entity with
            {
                Deleted = true,
                ValuesArrayJson = null,
                DisplayText = null,
                Updated = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                Version = traitData.Entity.Version + 1
            }
        };

        Cache.Update(traitData.Entity, this);

        var recordId = Cache.TryGetRecordIdRecordTypeTraitDataId(traitData.Id);
        var existingRecord = await LookupAsync<Record>(recordId);

        await Update(traitData, existingRecord);
    }

    #region Trait Alterations
    private void InvalidateFormTreeCache(string? formParentId)
    {
        if (formParentId == null)
        {
            return;
        }

        if (Cache.HasFormTree(formParentId))
        {
            Logger.LogDebug("Resetting recordType tree cache because " + formParentId + " was modified");
            Cache.ResetFormTreeCache();
        }
    }
    #endregion Trait Alterations
    #region Minor Query Methods

    public async Task<IReadOnlyList<Link>?> GetLinksFromBaseRecord(Record baseRecord)
    {
        var links = new List<Link>();
        await foreach (var l in LinkTable.Where(l => l.RecordId == baseRecord.Id).ToAsyncEnumerable())
        {
            links.Add(await Cache.GetOrCreate<Link>(l, this));
        }
        return links;
    }

    #endregion Minor Query Methods

    public async ValueTask DoInTransaction(Func<CancellationToken, ValueTask<TransactionCompletionBehavior>> action, CancellationToken cancellationToken)
    {
        await _savepointHelper.DoInTransaction(async t => await action(t) == TransactionCompletionBehavior.Commit, cancellationToken);
    }

    private async Task BatchUpsertAsync<T>(IEnumerable<T> dataObjects, bool? reinitializeOperationQueue, bool updateOperationQueue) where T : UintaObject
    {
        var array = dataObjects as IReadOnlyCollection<T> ?? dataObjects.ToArray();
        if (array.Count == 0)
        {
            return;
        }

        if (!(reinitializeOperationQueue == false) && _savepointHelper.TransactionInProgress)
        {
            throw new System.InvalidOperationException("Reinitializing the operation queue via soft reset is not allowed while in a transaction");
        }

        var dataType = UintaDataTypeExtensions.GetDataType<T>();
        var tableName = dataType.ToTableName();

        Logger.LogDebug($"Batch upserting {array.Count} {tableName}");

        var serializer = JsonSerializer.Create(JsonSerializeHelper.SerializerSettings);
        JObject JONull(UintaObject t)
        {
            t.Storage = this;
            return JObject.FromObject(t.ToEntity(CurrentUser?.Id), serializer);
        }

        try
        {
            await Store.UpsertAsync(tableName, array.Where(t => t != null).Select(JONull), true);
        }
        catch (Microsoft.Datasync.Client.SQLiteStore.SQLiteException ex)
        {
            Logger.LogWarning(ex, ex.SqliteMessage);
            throw;
        }

        if (updateOperationQueue)
        {
            await BatchInsertHelper.BatchUpsertOperations<T>(this, tableName, array);
        }

        // Update the cache and domain model
        if (!(reinitializeOperationQueue == false))
        {
            await this.SoftReopen();
        }

        foreach (var t in array)
        {
            if (t.AllExistingRelatedObjectsAreActive)
            {
                Cache.TrackDomainObject(t, this);
            }
        }

        if (typeof(T) == typeof(Record))
        {
            await OnRecordBatchUpsert(array);
        }

        Logger.LogDebug($"Finished batch import to {tableName}");
        LastLocalChange = DateTime.Now;
        await RaiseDataChanged(new DataObjectChangedEventArgs(array, ChangeType.Upsert, [typeof(T)]));
    }
}
