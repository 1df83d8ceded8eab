using Humanizer;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Trait = DorneBex.DataSync.Model.Trait;

#nullable disable
namespace DorneBex.DataSync
{
    public partial class DataStorage : IDisposable, IAsyncDisposable, ICachedDataStorage, IDataStorage, ITemplateStorage, ITransactionalStorage
    {
        #region Update
        /// <summary>
        /// Updates the stored value of the given UintaObject. Override to define custom processing.
        /// </summary>
        /// <param name="data">The updated object.</param>
        /// <typeparam name="T">Any Uinta data type.</typeparam>
        public async Task Update<T>(T data) where T : UintaObject
        {
            // Check if the update is a duplicate to prevent recursion
            T currentValue = Cache.TryGetCacheObject<T>(data.EntityType, data.Id);
            // A cached instance equal to the incoming one means nothing has changed. Returning
            // here stops an update from re-entering through the change notifications and updating
            // again.
            if (currentValue == data)
            {
                Logger.LogInformation(data.GetType().Name + " data " + data.Id + " has not changed and does not need to be updated");

                // Ensure object is tracked even if we skip the update since otherwise it could create cascading duplicate updates
                if (!data.IsActive)
                {
                    Logger.LogWarning($"Tracking a duplicate instance of {data.EntityType} {data.Id}");
                    // we need to track the domain object BEFORE Update() on the offline store, because calling Update() that invokes a plugin that calls DataStorage.OnDataUpdated
                    // and that method needs to know that the data is already tracked, because otherwise it would try to track a second domain object instance for the same ID.
                    Cache.TrackDomainObject(data, this); 
                    // currentValue is non-null here because it compared equal to data, which is
                    // not null.
                    data.Update(currentValue.ToEntity(), this); // ensure data item is active (i.e. recursuion not in progress)
                }
                return;
            }

            bool skipCache = false;
            UintaEntityBase entity;
            switch (data)
            {
                // Trait data goes through its own path and never reaches the entity switch below;
                // the TraitDataEntity case there only guards that rule.
                case TraitDataBase newTraitData: // handles all cases related to updating a trait
                    entity = await UpdateTraitData(newTraitData);
                    break;

                default:
                    // Set current user on the entity before deconstructing the object
                    entity = data.ToEntity(CurrentUser?.Id, ChangeType.Update);
                    try
                    {
                        switch (entity)
                        {
                            case RecordTypeTraitEntity recordTypeTraitEntity:
                                await RecordTypeTraitTable.ReplaceItemAsync(recordTypeTraitEntity);
                                if (recordTypeTraitEntity.RelatedRecordTypeId != null)
                                {
                                    // this changes record links, which invalidates the cache as well as the info on the Record type...
                                    Cache.ResetRelatedFormsCache();
                                }
                                break;
                            case TemplateDataEntity templateDataEntity:
                                await TemplateDataTable.ReplaceItemAsync(templateDataEntity);
                                if (templateDataEntity.DataType == TemplateDataType.ProjectHierarchy)
                                {
                                    // project updated, so change
                                    await InitializeProjectTemplateInfo();
                                }
                                break;

                            case TraitEntity traitEntity:
                                await TraitTable.ReplaceItemAsync(traitEntity);
                                if (traitEntity.RelatedRecordTypeId != null)
                                {
                                    // related record type was added, removed, or changed, so ensure the caache is reset for the related record type:
                                    Cache.ResetRelatedFormsCache();
                                }
                                break;

                            case RecordTypeEntity formEntity:
                                await RecordTypeTable.ReplaceItemAsync(formEntity);
                                // Both the form and its group parent are invalidated, since a
                                // change to a form alters its parent's tree as well.
                                InvalidateFormTreeCache(formEntity.Id);
                                InvalidateFormTreeCache(formEntity.GroupParentId);
                                break;

                            case RecordEntity recordEntity:
                                await RecordTable.ReplaceItemAsync(recordEntity);
                                break;

                            case LinkEntity linkEntity:
                                await LinkTable.ReplaceItemAsync(linkEntity);
                                break;

                            case SettingEntity settingEntity:
                                await SettingTable.ReplaceItemAsync(settingEntity);
                                break;

                            case TraitDataEntity traitData:
                                throw new InvalidOperationException("Should be handled by previous condition");

                            case AttachmentEntity attachment:
                                await AttachmentSqlHelper.Update(this, attachment);
                                // The attachment is not put into the cache because the stored copy
                                // may already differ from this instance; attachments are loaded on
                                // demand.
                                skipCache = true; // attachment may be out of date at this point and is lazy-loaded anyway
                                break;

                            default:
                                throw new ArgumentOutOfRangeException(nameof(entity));
                        }
                    }
                    catch (SQLiteException ex)
                    {
                        Logger.LogError(ex, $"Failed to update {entity.EntityType} {entity.Id} in the store because '{ex.SqliteMessage}'. SQlite error: {ex.SqliteErrorCode}");
                        throw;
                    }
                    catch (OfflineStoreException ex)
                    {
                        // sometimes an update can conflict and prevent syncs, as that information is not relevant to users, simply record and rethrow it:
                        if (ex.InnerException is SQLiteException sqliteEx)
                        {
                            Logger.LogError(sqliteEx, $"Failed to UPDATE {entity.EntityType} {entity.Id} in the store because '{sqliteEx.SqliteMessage}'. SQlite error: {sqliteEx.SqliteErrorCode}");
                        }
                        throw;
                    }
                    break;
            }

            // The change time is set once the store write succeeds, even when the cache step is
            // skipped.
            LastLocalChange = DateTime.Now;

            // It's important to keep the in-memory copy consistent, while accounting for our in-memory caches.
            if (!skipCache)
            {
                // To prevent duplicate objects and update cascades we assume the updated object is tracked and cached by the caller and we update the cache accordingly.

                Cache.TrackDomainObject(data, this); // we need to track the domain object BEFORE Update() on the offline store, because that
                                                     // can invoke a plugin that calls DataStorage.OnDataUpdated, which needs to know that
                                                     // the data is already tracked, because otherwise it would try to track a second domain object instance for the same ID.

                if (data is Model.Record record) 
                    await OnRecordUpdateOrInsert(record); // ensure new trait data elements are in the cache if necessary (e.g. link data added during project file load)

                // this needs to come after the cache is updated, since changes to links need to be tracked in the cache:
                Cache.Update(entity, this); 

                // Set again after the cache work, so the time reflects the end of the in-memory
                // update as well.
                LastLocalChange = DateTime.Now;
            }

            // Subscribers are notified only after the store and cache agree, so their reads see
            // the new value.
            await RaiseDataUpdated(data);
        }

        private async Task OnRecordUpdateOrInsert(Model.Record record)
        {
            // ensures that all TraitData is in the cache, so changes to it are tracked accurately:
            // Must precede updating links, since EnsureRecordTraitDataCached may create new link trait data for any unassigned link traits
            EnsureRecordTraitDataCached(record);
            // Must happen after EnsureRecordTraitDataCached (to clearly identify all relevant link traits) and also after our caller calls Cache.Update
            await UpdateLinks(record);
            PropagateUpdateToSubsectionParents(record);
        }

        /// <summary>
        /// Walks up the subsection parent chain and refreshes each parent's cached entity, stopping
        /// at the first parent that is not cached or no longer links to the child through a live
        /// link trait.
        /// </summary>
        private void PropagateUpdateToSubsectionParents(Model.Record record)
        {
            // now notify our subsection parent chain of the change:
            while (record.SubsectionParentId != null)
            {
                // because we're operatnig on the local cache, need to get the updated in-memeory copy of the parent
                Model.Record parentRecord = Cache.TryGetCacheObject<Model.Record>(record.SubsectionParentId);
                if (parentRecord == null)
                {
                    return;
                }

                // notify in-memory parent that record was updated
                var traitData = parentRecord.TraitData.Values.FirstOrDefault(t => t.DataType == DataType.Link && Equals(t.GetValues().FirstOrDefault(), record.Id));
                if (traitData == null || traitData.Deleted)
                {
                    // We are no longer linked to the parent, so break out of the loop
                    return; // there's no more work to be done
                }

                // Notify subsection parentthat this record was updated
                Logger.LogDebug($"Notifying subsection parent {parentRecord.Name} of update {record.Name}");

                // must propagate the change to the cache with a new entity:
                UintaEntityBase entity = parentRecord.ToEntity();
                Cache.Update(entity, this); // ensure in-memory version is up to date

                // Moves one level up; the loop ends when a record has no subsection parent.
                record = parentRecord; // propagate up one level 
            }
        }
        #endregion

        #region Delete
        /// <summary>
        /// Deletes the given the UintaObject, causing previously stored references to be replaced with the deleted tombstone instance. Override to define custom processing.
        /// </summary>
        /// <param name="data">The object to delete.</param>
        /// <typeparam name="T">Any Uinta data type.</typeparam>
        public async Task Delete<T>(T data) where T : UintaObject
        {
            // Trait data deletion has its own path, including any link it owns, and so skips the
            // entity switch and the cache removal below.
            if (data is TraitDataBase traitData)
            {
                await DeleteTraitData(traitData);
                return;
            }

            // e.g. when deleting a traitDate, we also need to ensure that the associated link object is deleted if appropriate!
            UintaEntityBase entity = data.ToEntity(CurrentUser?.Id, ChangeType.Delete);

            Logger.LogDebug($"Deleting {data.GetType()}");

            try
            {
                switch (entity)
                {
                    case RecordTypeTraitEntity recordTypeTraitEntity:
                        await RecordTypeTraitTable.DeleteItemAsync(recordTypeTraitEntity);
                        if (recordTypeTraitEntity.RelatedRecordTypeId != null)
                        {
                            // this changes record links, which invalidates the cache as well as the info on the Record type...
                            Cache.ResetRelatedFormsCache();
                        }

                        // ensure the caache is reset for the related record type, if any
                        Cache.ResetRecordTypeTraitCache(recordTypeTraitEntity.RecordTypeId);

                        break;

                    case TemplateDataEntity templateDataEntity:
                        await TemplateDataTable.DeleteItemAsync(templateDataEntity);
                        if (templateDataEntity.DataType == TemplateDataType.ProjectHierarchy)
                        {
                            // project updated, so change
                            await InitializeProjectTemplateInfo();
                        }
                        break;

                    case TraitEntity traitEntity:
                        await TraitTable.DeleteItemAsync(traitEntity);
                        if (traitEntity.RelatedRecordTypeId != null)
                        {
                            // this changes record links, which invalidates the cache as well as the info on the Record type...
                            Cache.ResetRelatedFormsCache();

                        }
                        break;

                    case RecordTypeEntity formEntity:
                        await RecordTypeTable.DeleteItemAsync(formEntity);
                        InvalidateFormTreeCache(formEntity.Id);
                        InvalidateFormTreeCache(formEntity.GroupParentId);
                        break;

                    case RecordEntity recordEntity:
                        // Links owned by the record are removed before the record row itself, so
                        // no link row is left pointing from a record that is gone.
                        await DeleteInternalLinks(recordEntity.Id);
                        await RecordTable.DeleteItemAsync(recordEntity);
                        break;

                    case LinkEntity linkEntity:
                        await LinkTable.DeleteItemAsync(linkEntity);
                        // also need to delete corresponding trait data to reflect this change:
                        Model.Record linkedRecord = await LookupAsync<Model.Record>(linkEntity.RecordId);
                        // The check runs against the record's trait data entities, so a record
                        // that cannot be found or has no such trait is left alone.
                        if (linkedRecord?.TraitDataEntities.ContainsKey(linkEntity.RecordTypeTraitId) == true)
                        {
                            Logger.LogDebug($"Marking associated {nameof(LinkTraitData)} as deleted since {linkEntity.Id} was deleted");
                            // get trait data if necessary
                            TraitDataEntity traitDataEntity = linkedRecord.TraitDataEntities[linkEntity.RecordTypeTraitId];
                            // The link row is already gone from the table, so the matching link
                            // trait data is marked deleted as well; otherwise the record would
                            // still show a link that no longer exists.
                            LinkTraitData traitDataObj = await Cache.GetOrCreate<LinkTraitData>(traitDataEntity, this);
                            await DeleteTraitData(traitDataObj);
                        }
                        break;

                    case SettingEntity settingEntity:
                        await SettingTable.DeleteItemAsync(settingEntity);
                        break;
                    case AttachmentEntity attachment:
                        await AttachmentSqlHelper.Delete(this, attachment.Id);
                        Logger.LogDebug("Deleted attachment " + attachment.DisplayName);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(entity));
                }
            }
            catch (OfflineStoreException ex)
            {
                // sometimes an update can conflict and prevent syncs, as that information is not relevant to users, simply record and rethrow it:
                if (ex.InnerException is SQLiteException sqliteEx)
                {
                    Logger.LogError(sqliteEx, $"Failed to DELETE {entity.EntityType} {entity.Id} from the store because '{sqliteEx.SqliteMessage}'. SQlite error: {sqliteEx.SqliteErrorCode}");
                }
                throw;
            }

            // Removed from the cache without raising invalidation events, since RaiseDataDeleted
            // below reports the deletion.
            Cache.TryRemove(data.ToKey(), null, true); // do not raise OnInvalidated
            LastLocalChange = DateTime.Now;

            await RaiseDataDeleted(data);
        }

        /// <summary>
        /// Deletes every link row whose RecordId is the given record. Links that only target this
        /// record from other records are left in place.
        /// </summary>
        protected async Task DeleteInternalLinks(string recordId)
        {
            // The table is read into a local once, so a store that closes during the loop cannot
            // swap it out halfway.
            IOfflineTable<LinkEntity> linkTable = LinkTable;
            if (linkTable is null)
            {
                // because closes are sometimes async, this is a necessary guard rail
                throw new InvalidOperationException("Cannot delete links for record " + recordId + ": the offline store is closed or reinitializing");
            }
            await foreach (var link in linkTable.Where(l => l.RecordId == recordId).ToAsyncEnumerable())
            {
                Logger.LogDebug($"Deleting link to '{link.TargetRecordId}' because '{recordId}' is being deleted");
                await linkTable.DeleteItemAsync(link);
            }
        }

        /// <summary>
        /// Deletes the records of a record type, and their links, only when that type is neither in
        /// the cache nor in the store; otherwise it logs a warning and deletes nothing.
        /// </summary>
        public async Task DeleteOrphanedRecords(string recordTypeId)
        {
            IOfflineTable<RecordTypeEntity> recordTypeTable = RecordTypeTable;
            IOfflineTable<RecordEntity> recordTable = RecordTable;
            if (recordTypeTable is null || recordTable is null)
            {
                // because closes are sometimes async, this is a necessary guard rail
                throw new InvalidOperationException("Cannot confirm record type " + recordTypeId + " is orphaned: the offline store is closed or reinitializing");
            }
            RecordType recordType = Cache.TryGetCacheObject<RecordType>(UintaDataType.RecordType, recordTypeId);
            // Both the cache and the table are checked, because a record type may exist in only
            // one of them while a change is pending.
            if (recordType != null || await recordTypeTable.GetItemAsync(recordTypeId) != null)
            {
                Logger.LogWarning("Tried to delete records that weren't actually orphaned.");
                return;
            }
            await foreach (var record in recordTable.Where(l => l.RecordTypeId == recordTypeId).ToAsyncEnumerable())
            {
                await DeleteInternalLinks(record.Id);
                await recordTable.DeleteItemAsync(record);
            }
        }

        #endregion

        #region Lookup
        /// <summary>
        /// Looks up and returns the stored value for the given type and ID. Returns null of this UintaObject does not exist.
        /// Override to define custom processing.
        /// </summary>
        /// <param name="id">Key value used for lookup (e.g. record.Id, trait.Id).</param>
        /// <typeparam name="T">Any Uinta data type.</typeparam>
        public async Task<T> LookupAsync<T>(string id) where T : UintaObject
        {
            // A null or empty ID returns null after logging, rather than throwing.
            if (string.IsNullOrEmpty(id))
            {
                Logger.LogError($"Cannot lookup null {typeof(T)} ID");
                return null;
            }

            // Check in-memory cache for duplicate instance first, if so, return data from it:
            T currentValue = Cache.TryGetCacheObject<T>(UintaDataTypeExtensions.GetDataType<T>(), id);
            if (currentValue != null)
            {
                return currentValue;
            }

            // Process all other data types...
            switch (UintaDataTypeExtensions.GetDataType<T>())
            {
                case UintaDataType.RecordType:
                    RecordTypeEntity formEntity = await RecordTypeTable.GetItemAsync(id);
                    if (formEntity == null)
                    {
                        return null;
                    }

                    // GetOrCreate goes through the cache so that a later lookup of the same ID
                    // returns this same instance.
                    return await Cache.GetOrCreate<T>(formEntity, this);

                case UintaDataType.Trait:
                    TraitEntity traitEntity = await TraitTable.GetItemAsync(id);
                    if (traitEntity == null)
                    {
                        return null;
                    }

                    return await Cache.GetOrCreate<T>(traitEntity, this);

                case UintaDataType.RecordTypeTrait:
                    RecordTypeTraitEntity formTraitEntity = await RecordTypeTraitTable.GetItemAsync(id);
                    if (formTraitEntity == null)
                    {
                        return null;
                    }

                    return await Cache.GetOrCreate<T>(formTraitEntity, this);

                case UintaDataType.TemplateData:
                    TemplateDataEntity templateDataEntity = await TemplateDataTable.GetItemAsync(id);
                    if (templateDataEntity == null)
                    {
                        return null;
                    }

                    return await Cache.GetOrCreate<T>(templateDataEntity, this); 

                case UintaDataType.Record:
                  RecordEntity recordEntity = await RecordTable.GetItemAsync(id);
                  if (recordEntity == null)
                  {
                      return null;
                  }

                  return await Cache.GetOrCreate<T>(recordEntity, this);

                case UintaDataType.Link:
                    LinkEntity linkEntity = await LinkTable.GetItemAsync(id);
                    if (linkEntity == null)
                    {
                        return null;
                    }

                    return await Cache.GetOrCreate<T>(linkEntity, this);

                case UintaDataType.Setting:
                    SettingEntity settingEntity = await SettingTable.GetItemAsync(id);
                    if (settingEntity == null)
                    {
                        return null;
                    }

                    return await Cache.GetOrCreate<T>(settingEntity, this);

                case UintaDataType.Attachment:
                    Attachment att = await AttachmentSqlHelper.Lookup(this, id);
                    if (att == null)
                    {
                        return null;
                    }

                    // Attachments are returned straight from the helper and are not added to the
                    // cache, which matches the lazy loading used in Update.
                    return (T)(object)att;
                        
                case UintaDataType.TraitData:
                    // Only the object from the returned pair is used; the second item is ignored.
                    return (await GetTraitDataById<T>(id)).Item1;

                case UintaDataType.ProjectUser:
                    ProjectUserEntity userEntity = await UserTable.GetItemAsync(id);
                    if (userEntity == null)
                    {
                        return null;
                    }

                    // Users are built as ProjectUser and cast to T, so T must be ProjectUser or a
                    // type it can be cast to.
                    return (T)(object)await Cache.GetOrCreate<ProjectUser>(userEntity, this);

                case UintaDataType.Undefined:
                case UintaDataType.MetaData:
                default:
                    // Undefined and MetaData cannot be looked up by ID and are rejected like any
                    // unknown type.
                    throw new ArgumentOutOfRangeException();
            }
        }
        #endregion
    }
}
