using System.Collections.Concurrent;

using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;

using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync
{
    /// <summary>
    /// Handles cache tracking of domain objects and record type lookups.
    /// </summary>
    internal class DataStorageCache
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Builds a fresh dictionary on every read, so callers get a snapshot of the keys, but the
        /// lists inside are the live ones that are locked elsewhere and can still change.
        /// </summary>
        internal IReadOnlyDictionary<(UintaDataType, string), IReadOnlyList<WeakReference<UintaObject>>> Cache => _cache.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<WeakReference<UintaObject>>)kv.Value);

        /// <summary>
        /// One key can hold several weak references because separate instances of the same entity
        /// may be alive at once. Each list is guarded by locking on the list itself.
        /// </summary>
        private readonly ConcurrentDictionary<(UintaDataType type, string id), List<WeakReference<UintaObject>>> _cache = new();
        private readonly ConcurrentDictionary<RecordTraitKey, RecordTypeTrait> _recordTraitCache = new();
        private readonly ConcurrentDictionary<string, IReadOnlyList<RecordTypeTrait>> _recordTypeToTraits = new();
        private readonly ConcurrentDictionary<string, IReadOnlyList<RecordType>> _recordTypeTreeCache = new();
        /// <summary>
        /// Keyed by the RecordType instance, so a lookup finds an entry only when RecordType
        /// equality matches the key that was stored.
        /// </summary>
        private readonly ConcurrentDictionary<RecordType, (IReadOnlyList<RecordType>, IReadOnlyList<RecordTypeTrait>)> _relatedRecordTypesCache = new();
        /// <summary>
        /// Maps trait data ids to their parent record ids. TrackDomainObject and CreateOrUpdate log
        /// an error for trait data that has no entry here.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _traitDataIdToRecordId = new();

        public DataStorageCache(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Clears every cache at once, including the trait-data-to-record map, so afterwards
        /// nothing is found until it is tracked again.
        /// </summary>
        public void ResetAll()
        {
            _cache.Clear();
            ResetRecordTypeTraitsCache();
            ResetRelatedFormsCache();
            ResetFormTreeCache();
            _traitDataIdToRecordId.Clear();
        }

        public RecordTypeTrait TryGetRecordTypeTrait(RecordTraitKey query)
        {
            if (!_recordTraitCache.ContainsKey(query))
            {
                return null;
            }

            return _recordTraitCache[query];
        }

        public void ResetRecordTypeTraitsCache()
        {
            _recordTraitCache.Clear();
            _recordTypeToTraits.Clear();
        }

        public void ResetRelatedFormsCache()
        {
            _relatedRecordTypesCache.Clear();
        }

        public void ResetFormTreeCache()
        {
            _recordTypeTreeCache.Clear();
        }

        /// <summary>
        /// TryAdd never overwrites. A tree that is already cached stays in place until
        /// ResetFormTreeCache runs, and the method returns false.
        /// </summary>
        public bool AddFormTree(string parentRecordTypeId, IReadOnlyList<RecordType> children)
        {
            return _recordTypeTreeCache.TryAdd(parentRecordTypeId, children);
        }

        public bool HasFormTree(string recordTypeId)
        {
            return _recordTypeTreeCache.ContainsKey(recordTypeId);
        }

        /// <summary>
        /// Returns null when the tree is not cached, and an empty list when it is cached but has no
        /// matching children.
        /// </summary>
        public IReadOnlyCollection<RecordType> TryGetRecordTypeTree(string recordTypeId, bool recurse)
        {
            if (!_recordTypeTreeCache.ContainsKey(recordTypeId))
            {
                return null;
            }

            var result = _recordTypeTreeCache[recordTypeId];

            if (recurse)
            {
                return result.ToList();
            }

            // Without recurse, only the direct children are returned: those whose GroupParentId is
            // the requested id, not deeper descendants.
            return result.Where(f => f.GroupParentId == recordTypeId).ToList();
        }


        /// <summary>
        /// Returns a cached instance only when all of its related objects are active. Otherwise it
        /// builds or refreshes one through CreateOrUpdate.
        /// </summary>
        public async Task<T> GetOrCreate<T>(UintaEntityBase entity, ICachedDataStorage storage)
            where T : UintaObject
        {
            var matchingInstances = this.TryGetCacheObject<T>(entity.ToKey());

            if (matchingInstances is not null)
            {
                return matchingInstances;
            }

            return await CreateOrUpdate<T>(entity, storage);
        }

        /// <summary>
        /// The cached or new domain object of each entity, in order.
        /// </summary>
        public async Task<IReadOnlyList<T>> GetOrCreate<T>(IEnumerable<UintaEntityBase> entities, ICachedDataStorage storage)
            where T : UintaObject
        {
            var results = new List<T>();
            foreach (var entity in entities)
            {
                results.Add(await GetOrCreate<T>(entity, storage));
            }

            return results;
        }

        public bool TrackDomainObject(TraitDataBase traitData, Record record)
        {
            // The parent mapping is recorded before tracking so that the check in the other
            // overload does not log a missing parent.
            _traitDataIdToRecordId[traitData.Id] = record.Id;
            // The record's storage takes precedence over the trait data's own storage. If neither
            // is set, this throws before anything is tracked.
            return TrackDomainObject(traitData, record.Storage ?? traitData.Storage ?? throw new InvalidOperationException("Storage must be set before tracking TraitData"));
        }


        public bool TrackDomainObject(UintaObject domainObject, ICachedDataStorage storage)
        {
            if (domainObject is TraitDataBase && !_traitDataIdToRecordId.ContainsKey(domainObject.Id))
            {
                _logger.LogError($"Parent record for {domainObject.GetType().Name} {domainObject.Id} has not been cached ");
            }

            // if the domain object is bound to another storage see if that storage is still active
            if (domainObject.Storage != storage && domainObject.Storage is not null)
            {
                // A previous storage counts as closed only when it is both uninitialized and has
                // no active database path. In that case the object is taken over in place.
                if (!domainObject.Storage.IsInitialized && domainObject.Storage.ActiveDatabasePath is null)
                {
                    //the previous storage is no longer usable, allow for this instance of it to take the now domain object
                    storage.Logger.LogWarning("Domain object came from a closed storage instance '{0}'. It will be updated to the current instance.", domainObject.Storage.StorageInfo?.Name);
                    domainObject.Storage = null;
                }
                else
                {
                    storage.Logger.LogWarning($"{domainObject.EntityType} is already tracked by another storage {domainObject.Storage.ActiveDatabasePath}. Updating to {storage.ActiveDatabasePath}");
                    // A storage that is still open keeps its instance, so a copy is bound to the
                    // new storage instead. From here on, only that copy is tracked, not the
                    // caller's object.
                    domainObject = domainObject with { Storage = storage };
                }
            }

            // Only fills in the storage when it was cleared above or never set. An object already
            // bound to this storage is left unchanged.
            domainObject.Storage ??= storage;

            //make sure we don't allow non-transactional model to become tracked and possibly cause foreign-key violations
            if (!domainObject.AllExistingRelatedObjectsAreActive)
            {
                _logger.LogWarning("{EntityType} with id: {id} has references to objects that aren't currently tracked so it won't be tracked in the cache.", domainObject.EntityType, domainObject.Id);
                return false;
            }

            // This lookup followed by TryAdd below is not atomic. If another thread adds the same
            // key first, TryAdd returns false and the object stays untracked.
            if (_cache.TryGetValue(domainObject.ToKey(), out var references))
            {
                lock (references)
                {
                    foreach (var reference in references)
                    {
                        // Compares with ==, so whether a match means the same instance or an equal
                        // record depends on UintaObject's equality.
                        if (reference.TryGetTarget(out var target) && target == domainObject)
                        {
                            //reference is already being tracked
                            return false;
                        }
                    }

                    //add a new weak reference to domainObject to the list
                    references.Add(new(domainObject));
                    return true;
                }
            }
            else
            {
                return _cache.TryAdd(domainObject.ToKey(), [new(domainObject)]);
            }
        }

        public bool Update(UintaEntityBase entity, ICachedDataStorage storage)
        {
            if (_cache.TryGetValue(entity.ToKey(), out var references))
            {
                // A successful match also refreshes every live tracked instance with the entity's
                // data. Returns false when nothing is cached or no active match remains.
                if (TryGetAndUpdate<IUintaData>(references, out var activeMatch, storage, entity))
                {
                    return true;
                }
            }

            return false;
        }

        private async Task<T> CreateOrUpdate<T>(UintaEntityBase entity, ICachedDataStorage storage)
            where T : class, IUintaData
        {
            if (entity is TraitDataEntity && !_traitDataIdToRecordId.ContainsKey(entity.Id))
            {
                storage.Logger.LogError("Parent record for trait data " + entity.Id + " has not been cached");
            }
            var domainObject = await entity.ToDomainObject(storage);
            if (domainObject is null)
            {
                if(entity is RecordEntity recordEntity)
                {
                    // A record that fails to convert is reported as orphaned. Any other entity
                    // type that fails gets ArgumentNullException instead.
                    throw new OrphanedRecordException(recordEntity.Id, recordEntity.Name, recordEntity.RecordTypeId);
                }
                throw new ArgumentNullException(nameof(domainObject), $"Failed to convert {entity.EntityType} {entity.Id} to domain object. It may reference missing or invalid data.");
            }

            // An object with inactive related objects is returned to the caller but never cached,
            // so later lookups miss it.
            if (!domainObject.AllExistingRelatedObjectsAreActive && domainObject is T retObj)
            {
                _logger.LogWarning("{entityType} with id: {id} has references to objects that aren't currently tracked so it won't be added to the cache", domainObject.EntityType, domainObject.Id);
                return retObj;
            }

            // The update delegate can run more than once under contention, and it edits the shared
            // list. The lock makes each pass leave the list in a consistent state.
            var allMatchingReferences = _cache.AddOrUpdate(entity.ToKey(),
                key => [new(domainObject)],
                (_, references) =>
                {
                    //ensure references is still the current list before editing it
                    lock (references)
                    {
                        //if there's an active tracked instance update it and return the existing instance
                        if (TryGetAndUpdate<T>(references, out var _, storage, entity))
                        {
                            return references;
                        }

                        //the cache entry is non-active for some reason, overwrite it
                        references.Clear();
                        references.Add(new(domainObject));
                    }

                    return references;
                });


            // Runs again on the final list to fetch the typed instance. This also re-applies the
            // entity data to the instance that was just added.
            TryGetAndUpdate<T>(allMatchingReferences, out var match, storage, entity);

            return match;
        }

        /// <summary>
        /// Removes domainObject from the cache or the item being tracked with the key if no domainObject is provided.
        /// If no domainObject is provided any tracked instances will also be removed from the underlying storage
        /// along with any data that refers to that item via foreign-keys
        /// </summary>
        /// <param name="key">id the tracked item to remove</param>
        /// <param name="toRemove">specific tracked object to remove from the cache</param>
        /// <param name="disposeReferences">Whether uninitialized tracked reference objects should be disposed and removed from cache</param>
        /// <returns></returns>
        public bool TryRemove((UintaDataType type, string id) key, UintaObject toRemove = null, bool disposeReferences = false)
        {
            if (toRemove is not null)
            {
                //remove a specific tracked object
                if (_cache.TryGetValue(key, out var references))
                {
                    // Iterates a copy because the list may be changed under its lock while this
                    // loop runs outside it.
                    foreach (var reference in references.ToArray())
                    {
                        if (reference.TryGetTarget(out var target) && target == toRemove)
                        {
                            if (disposeReferences)
                            {
                                // Disposal happens before the reference is removed, so other
                                // threads can briefly see a disposed instance in the list.
                                toRemove.Dispose();
                            }

                            lock (references)
                            {
                                //remove the reference to domainObject
                                return references.Remove(reference);
                            }
                        }
                    }
                }

                //no reference to the target was tracked or was found
                return false;
            }
            //remove all tracking for objects with the given id
            else
            {
                // Only the cache entries are dropped here. Despite the summary, nothing in this
                // method touches the underlying storage.
                if (_cache.TryRemove(key, out var references))
                {
                    if (disposeReferences)
                    {
                        foreach (var reference in references)
                        {
                            if (reference.TryGetTarget(out var target))
                            {
                                target.Dispose();
                            }
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        public T TryGetCacheObject<T>(string id)
            where T : UintaObject
        {
            var type = UintaDataTypeExtensions.GetDataType<T>();

            return this.TryGetCacheObject<T>((type, id));
        }

        public T TryGetCacheObject<T>(UintaDataType entityType, string id)
            where T : class
        {
            return this.TryGetCacheObject<T>((entityType, id));
        }

        public bool IsTracked(UintaObject uintaObject)
        {
            if (_cache.TryGetValue(uintaObject.ToKey(), out var references))
            {
                lock (references)
                {
                    foreach (var reference in references)
                    {
                        if (reference.TryGetTarget(out var target))
                        {
                            if (uintaObject == target)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Iterates tracked instances with the same id and data type.
        /// </summary>
        /// <typeparam name="T">Type if underlying sqlite entity</typeparam>
        /// <param name="trackedReferences">The list to iterate.</param>
        /// <param name="activeMatch">An instance with the same id and data type but with the current storage and the correct type. Null if none exist.</param>
        /// <returns>Whether an exact up-to-date match was returned.</returns>
        static bool TryGetAndUpdate<T>(List<WeakReference<UintaObject>> trackedReferences, out T activeMatch, ICachedDataStorage storage, UintaEntityBase updateWith)
            where T : class
        {
            //if activeDomainObject is updated during iteration make sure to update the updateDomainObject
            List<UintaObject> toUpdate = [];
            try
            {
                lock (trackedReferences)
                {
                    activeMatch = null;

                    // Iterates a copy so that dead or disposed references can be removed from the
                    // list during the loop.
                    foreach (var reference in trackedReferences.ToArray())
                    {
                        if (reference.TryGetTarget(out var domainObject) && domainObject is T matchingType)
                        {
                            if (domainObject is UintaObject matchingObject)
                            {
                                if (updateWith is not null)
                                {
                                    if (matchingObject.IsDisposed)
                                    {
                                        storage.Logger.LogWarning($"Tracked {matchingObject.EntityType} cache reference for {matchingObject.Id} has been disposed");
                                        // Disposed instances are dropped only when updating. A
                                        // plain lookup with updateWith null keeps them in the
                                        // list.
                                        trackedReferences.Remove(reference);
                                        continue;
                                    }

                                    toUpdate.Add(matchingObject);
                                }

                                //any tracked instance whos related objects all exist counts as an active match
                                if (matchingObject.AllExistingRelatedObjectsAreActive && activeMatch is null)
                                {
                                    activeMatch = matchingType;
                                }
                            }
                            //this instance is not a domain object but a sqlite entity, these are never updated
                            else if (activeMatch is null)
                            {
                                activeMatch = matchingType;
                            }
                        }
                        else
                        {
                            //the instance has been garbage collected or is not of the requested type, remove it
                            trackedReferences.Remove(reference);
                        }
                    }

                    if (activeMatch is not null)
                    {
                        return true;
                    }
                }
            }
            finally
            {
                //update out of the main lock that could deadlock on other threads reading values being updated
                if (toUpdate.Count > 0)
                {
                    foreach (var domain in toUpdate)
                    {
                        // Runs outside the lock so that Update can read values from other tracked
                        // objects without deadlocking against this list.
                        domain.Update(updateWith, storage);
                    }
                }
            }

            activeMatch = null;
            return false;
        }

        /// <summary>
        /// Lowest level caching lookup that returns the domain object instance that is tracked for the entity with the given id.
        /// This method does not care about type of the domain object because an exact match must have the same type, id, and reference the same data.
        /// </summary>
        /// <param name="key">The key to lookup</param>
        /// <returns>The matching domain object instance or null if none is tracked.</returns>
        private T TryGetCacheObject<T>((UintaDataType type, string id) key)
            where T : class
        {
            return TryGetCacheObject(key) as T;
        }

        private UintaObject TryGetCacheObject((UintaDataType type, string id) key)
        {
            if (_cache.TryGetValue(key, out var references))
            {
                // Returns the first live target whose related objects are all active. Dead
                // references are skipped but not removed here.
                lock (references)
                {
                    foreach (var reference in references)
                    {
                        if (reference.TryGetTarget(out var target))
                        {
                            //a valid match is one whos related objects are all active
                            if (target.AllExistingRelatedObjectsAreActive)
                            {
                                return target;
                            }
                        }
                    }
                }
            }

            return null;
        }

        public bool HasCachedId(UintaDataType type, string id)
        {
            return TryGetCacheObject((type, id)) != null;
        }

        public bool TryGetRelatedRecordTypes(RecordType recordType, out (IReadOnlyList<RecordType> recordTypes, IReadOnlyList<RecordTypeTrait> recordTypeTraits) match)
        {
            return _relatedRecordTypesCache.TryGetValue(recordType, out match);
        }

        public void AddOrUpdateRelatedRecordTypes(RecordType recordType, (List<RecordType> recordTypes, List<RecordTypeTrait> recordTypeTraits) relationships)
        {
            _relatedRecordTypesCache.AddOrUpdate(recordType, _ => (relationships.recordTypes, relationships.recordTypeTraits), (_, _) => (relationships.recordTypes, relationships.recordTypeTraits));
        }

        public string TryGetRecordIdRecordTypeTraitDataId(string id)
        {
            if (!_traitDataIdToRecordId.TryGetValue(id, out var result))
            {
                return null;
            }

            return result;
        }

        internal void MapTraitDataId(Record record, string traitDataId)
        {
            _traitDataIdToRecordId[traitDataId] = record.Id;
        }

        public void CacheRecordTypeTraits(string recordTypeId, IReadOnlyList<RecordTypeTrait> recordTypeTraits)
        {
            //caching is just an optimization
            if(recordTypeTraits.Any(x=>!x.AllExistingRelatedObjectsAreActive))
            {
                _logger.LogWarning("Tried to cache form traits for record id " + recordTypeId + " but they had references to objects that aren't being tracked so they won't be cached.");
                return;
            }

            _recordTypeToTraits[recordTypeId] = recordTypeTraits;

            for (int i = 0; i < recordTypeTraits.Count; i++)
            {
                var trait = recordTypeTraits[i];

                //trait instance document order for newly created record types does not matter since there are not yet records that reference those traits.
                RecordTraitKey key = new(trait.TraitId, trait.RecordTypeId, recordTypeTraits.Take(i).Count(t => t.TraitId == trait.TraitId));

                _recordTraitCache[key] = trait;
            }
        }

        public IReadOnlyList<RecordTypeTrait> TryGetRecordTypeTraits(string recordTypeId)
        {
            if (!_recordTypeToTraits.TryGetValue(recordTypeId, out var result))
            {
                return null;
            }

            return result;
        }

        public bool ResetRecordTypeTraitCache(string recordTypeId)
        {
            if (!_recordTypeToTraits.TryRemove(recordTypeId, out var recordInstances))
            {
                return false;
            }

            foreach (var item in recordInstances)
            {
                // Removes every index for the trait and record type pair, because the key's
                // position part is not known here.
                var matching = _recordTraitCache.Keys.Where(f => f.RecordTypeId == item.RecordTypeId && f.TraitId == item.TraitId).ToList();

                foreach (var key in matching)
                {
                    _recordTraitCache.TryRemove(key, out _);
                }
            }

            return true;
        }
    }
}
