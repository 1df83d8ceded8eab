using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Query;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync;

public partial class DataStorage : IDataStorage, ICachedDataStorage
{
    public async Task<T> LookupReservedAsync<T>(string reservedName) where T : UintaObject
    {
        var type = UintaDataTypeExtensions.GetDataType<T>();

        switch (type)
        {
            case UintaDataType.RecordType:
                // Take(1) keeps only the first match when several rows share a reserved name.
                // Nothing is ordered, so which one wins when there are duplicates is not fixed.
                var recordType = (await RecordTypeTable.Where(f => f.ReservedName == reservedName).Take(1).ToAsyncEnumerable().ToListAsync()).FirstOrDefault();
                // A missing row returns null even though T isn't nullable. Callers must check for
                // null.
                return recordType == null ? null : await Cache.GetOrCreate<T>(recordType, this);
                        
            case UintaDataType.Trait:
                var trait = (await TraitTable.Where(f => f.ReservedName == reservedName).Take(1)
                    .ToAsyncEnumerable().ToListAsync()).FirstOrDefault();
                return trait == null ? null : await Cache.GetOrCreate<T>(trait, this);
                
            case UintaDataType.RecordTypeTrait:
                var recordTypeTrait = (await RecordTypeTraitTable.Where(f => f.ReservedName == reservedName).Take(1)
                    .ToAsyncEnumerable().ToListAsync()).FirstOrDefault();
                return recordTypeTrait == null ? null : await Cache.GetOrCreate<T>(recordTypeTrait, this);
                
            case UintaDataType.TemplateData:
                var templateData = (await TemplateDataTable.Where(f => f.ReservedName == reservedName).Take(1)
                    .ToAsyncEnumerable().ToListAsync()).FirstOrDefault();
                return templateData == null ? null : await Cache.GetOrCreate<T>(templateData, this);
                
            case UintaDataType.Record:
                var record = (await RecordTable.Where(f => f.ReservedName == reservedName).Take(1).ToAsyncEnumerable()
                    .ToListAsync()).FirstOrDefault();
                return record == null ? null : await Cache.GetOrCreate<T>(record, this);
                
            case UintaDataType.Setting:
                var setting = (await SettingTable.Where(f => f.ReservedName == reservedName).Take(1)
                    .ToAsyncEnumerable().ToListAsync()).FirstOrDefault();
                return setting == null ? null : await Cache.GetOrCreate<T>(setting, this);
                
            // These entity types have no reserved name, so they are turned away with a clear error
            // instead of running a query.
            case UintaDataType.ProjectUser:
            case UintaDataType.Link:
            case UintaDataType.Attachment:
            case UintaDataType.TraitData:
            case UintaDataType.MetaData:
                throw new InvalidOperationException($"Entity type {type} does not support ReservedName lookup");
            default:
                // This is reached only when the data type gets a new value that the switch above
                // doesn't list yet.
                throw new ArgumentOutOfRangeException();
        }
    }

    public Task<IReadOnlyCollection<Trait>> GetTraits(RecordType recordType)
    {
        return GetTraits(recordType.Id);
    }
        
    public async Task<IReadOnlyCollection<Trait>> GetTraits(string recordTypeId)
    {
        var traits = new List<Trait>();

        // get all recordTypeTraits for given recordType
        await foreach (var recordTypeTraitEntity in RecordTypeTraitTable.Where(f => f.RecordTypeId == recordTypeId).ToAsyncEnumerable())
        {
            // Attempt to find RecordTypeTrait in cache by entity type and local id; unable to use foreign key instead,
            // because base entity "TraitId" foreign key is separate from extended entity's "Trait" foreign key
            if (Cache.TryGetCacheObject<RecordTypeTrait>(recordTypeTraitEntity.EntityType, recordTypeTraitEntity.Id) is { } trait)
            {
                traits.Add(trait.Trait);
            }
            else
            {
                // For each recordTypeTrait, get the associated trait
                if (await this.LookupAsync<Trait>(recordTypeTraitEntity.TraitId) is { } foundTrait)
                {
                    traits.Add(foundTrait);
                }
                else
                {
                    // A link with a missing trait is logged and skipped, not thrown. The result
                    // can then hold fewer traits than there are RecordTypeTrait rows.
                    Logger.LogWarning($"Could not find trait {recordTypeTraitEntity.TraitId} associated with recordType trait {recordTypeTraitEntity.Id}");
                    Logger.LogError("Trait foreign key missing on RecordTypeTrait");
                }
            }
        }

        // return list of matching traits
        return traits;
    }

    /// <summary>
    /// Returns the child <see cref="RecordType"/> objects which are associated with the given <paramref name="recordTypeId"/>.
    /// This may be restricted to the immediate descendants or a complete tree according to the <paramref name="recurse"/> parameter.
    /// </summary>
    /// <param name="recordTypeId">The id of the <see cref="RecordType"/> whose child <see cref="RecordType"/> objects are being requested.</param>
    /// <param name="recurse"><c>true</c> if the complete tree of child <see cref="RecordType"/> objects should be returned; 
    /// otherwise <c>false</c> to indicate only direct descendents should be returned.</param>
    /// <returns>A <see cref="IReadOnlyCollection{RecordType}"/> containing the child <see cref="RecordType"/> objects for the given <paramref name="recordTypeId"/>.</returns>
    public async Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(string recordTypeId, bool recurse = false)
    {
        // if cached, return 
        if (Cache.TryGetRecordTypeTree(recordTypeId, recurse) is { } cachedTree)
        {
            return cachedTree;
        }

        // ensure we have our recordTypeTable ready to go
        if (RecordTypeTable == null)
        {
            // if this is being called before changes are processed
            // this will be null
            throw new ArgumentNullException(nameof(RecordTypeTable));
        }

        var children = new List<RecordType>();

        // With recurse set, each child comes before its own descendants (depth first). For A with
        // children B and C, where B has child D, the result is B, D, C.
        await foreach (var recordType in RecordTypeTable.Where(f => f.GroupParentId == recordTypeId).ToAsyncEnumerable())
        {
            var child = await Cache.GetOrCreate<RecordType>(recordType, this);
            children.Add(child);

            // make sure we call recursively to get down the whole chain
            if (recurse)
                children.AddRange(await GetChildRecordTypes(child, true).ConfigureAwait(false));
        }

        // cache complete trees and leaf nodes
        if (recurse || children.Count == 0)
            Cache.AddFormTree(recordTypeId, children);
        
        return children;
    }

    public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(RecordType recordType, bool recurse = false)
    {
        return GetChildRecordTypes(recordType.Id, recurse);
    }

    public Task<IReadOnlyCollection<RecordType>> GetLeafRecordTypes(RecordType recordType)
    {
        return StorageExtensions.GetLeafRecordTypes(this, recordType);
    }

    public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypesWithRelationship(RecordType recordType,
        RecordType relatedRecordType)
    {
        return StorageExtensions.GetChildRecordTypesWithRelationship(this, recordType, relatedRecordType);
    }

    public async Task<IReadOnlyList<RecordType>> GetRecordTypes()
    {
        var recordTypes = new List<RecordType>();

        await foreach (var recordType in RecordTypeTable.ToAsyncEnumerable())
        {
            recordTypes.Add(await Cache.GetOrCreate<RecordType>(recordType, this));
        }

        return recordTypes;
    }

    public async Task<bool> HasData(Trait trait, string? recordTypeId = null)
    {
        // With no recordType given, any RecordTypeTrait link for this trait counts as data. With
        // one given, the check narrows to that single link's data.
        if (recordTypeId is null)
        {
            return await RecordTypeTraitTable.Where(t => t.TraitId == trait.Id).LongCountAsync() > 0L;
        }
        
        // Only the first matching RecordTypeTrait is checked. A missing match is logged and
        // reported as no data rather than thrown.
        if ((await GetRecordTypeTraits(new RecordTraitQuery(trait.Id, recordTypeId, null))).FirstOrDefault() is not { } recordTypeTrait)
        {
            Logger.LogWarning($"Failed to find recordType trait matching trait {trait.Id} and recordType {recordTypeId}");
            Logger.LogError("Failed check recordType trait for data");
            return false;
        }

        return await HasData(recordTypeTrait);
    }
    
    /// <summary>
    /// Checks whether a <see cref="RecordType"/> (and optionally it's associated <see cref="RecordTypeTrait"/> and child
    /// and related <see cref="RecordType"/> objects have associated data. 
    /// </summary>
    /// <param name="recordType">The <see cref="RecordType"/> being checked for existing data.</param>
    /// <param name="recordsOnly"><c>True</c> if this should be checking directly for <see cref="Record"/> data only;
    /// <c>False</c> to also check the <see cref="RecordType"/>'s <see cref="RecordTypeTrait"/>,
    /// child, and related <see cref="RecordType"/> objects. Default is <c>False</c>.</param>
    /// <returns>True if the <see cref="RecordType"/> or its associated data has data; otherwise false.</returns>
    public async Task<bool> HasData(RecordType recordType, bool recordsOnly = false)
    {
        // The checks run cheapest and most direct first, and each returns on the first hit. So a
        // recordType with records never queries traits or children.
        if (await TableQueryExtensions.HasAny(RecordTable.Where(r => r.RecordTypeId == recordType.Id))) return true;
        // With recordsOnly set, traits and child types don't count, so a type with child types but
        // no records reports false.
        if (recordsOnly) return false;
        if (await TableQueryExtensions.HasAny(RecordTypeTraitTable.Where(f => f.RecordTypeId == recordType.Id))) return true;
        // Group children and subsection children both count as data here. GetChildRecordTypes, by
        // contrast, follows only GroupParentId.
        if (await TableQueryExtensions.HasAny(RecordTypeTable.Where(f => f.GroupParentId == recordType.Id || f.SubsectionParentId == recordType.Id))) return true;
        return false;
    }
    
    /// <summary>
    /// Checks whether the given <paramref name="recordType" /> is considered a descendent of 
    /// the given <paramref name="recordTypeId" />.
    /// </summary>
    /// <param name="recordType">The <see cref="RecordType" /> being checked for whether it is a
    /// descendent.</param>
    /// <param name="recordTypeId">The local id of the <see cref="RecordType" /> being checked for whether
    /// <paramref name="recordType" /> is a descendent.</param>
    /// <returns>True if the given <paramref name="recordType" /> is a descendent of 
    /// the given <paramref name="recordTypeId" />; otherwise false.</returns>
    public async Task<bool> IsDescendent(RecordType recordType, string recordTypeId)
    {
        return await IsDescendent(this, recordType, recordTypeId);
    }
    
    /// <summary>
    /// Checks whether the given <paramref name="recordType" /> is considered a descendent of 
    /// the given <paramref name="recordTypeId" />.
    /// </summary>
    /// <param name="storage">The storage used to look up parent <see cref="RecordType" /> objects.</param>
    /// <param name="recordType">The <see cref="RecordType" /> being checked for whether it is a
    /// descendent.</param>
    /// <param name="recordTypeId">The local id of the <see cref="RecordType" /> being checked for whether
    /// <paramref name="recordType" /> is a descendent.</param>
    /// <returns>True if the given <paramref name="recordType" /> is a descendent of 
    /// the given <paramref name="recordTypeId" />; otherwise false.</returns>
    internal static async Task<bool> IsDescendent(ICachedDataStorage storage, RecordType recordType, string recordTypeId)
    {
        // A type counts as its own descendent, so a query with its own id is true.
        if (recordType.Id == recordTypeId) return true;
        if (recordType.GroupParentId == recordTypeId) return true;
    
        // Only GroupParentId is walked. A type reached only through SubsectionParentId is not
        // treated as a descendent. The walk stops at the root, where the parent is null.
        if (recordType.GroupParentId != null)
        {
            if (await storage.LookupAsync<RecordType>(recordType.GroupParentId) is { } parentType)
            {
                // recur on this parent up the tree
                return await storage.IsDescendent(parentType, recordTypeId);
            }

            // A broken parent link stops the walk and returns false instead of throwing.
            storage.Logger.LogWarning($"Failed to find parent id {recordType.GroupParentId} referenced by {recordType.Id}");
            storage.Logger.LogError("Failed to find parent id referenced by child recordType");
        }
        return false;
    }

    /// <summary>
    /// Looks up the list of related RecordTypes.
    /// </summary>
    public async Task<IReadOnlyCollection<RecordType>> GetRelatedRecordTypes(RecordType recordType)
    {
        // Item1 of the relationship pair holds the related record types, and Item2 holds the
        // external RecordTypeTrait links.
        return (await GetRelationships(recordType)).Item1;
    }

    /// <summary>
    /// Immediate external relationships only
    /// </summary>
    public async Task<IReadOnlyCollection<RecordTypeTrait>> GetExternalRelationships(RecordType recordType) =>
        (await GetRelationships(recordType)).Item2;

    public IDataStorage GetDataStorage()
    {
        return this;
    }

    public async Task<IProjectUser?> GetUser(string userId)
    {
        if (UserTable == null)
            throw new InvalidOperationException("User table is not available");
        
        // The current user is returned straight from memory, skipping the table lookup. The null
        // check on the table above still runs first, so a missing table throws even for the
        // current user.
        if (userId == CurrentUser?.Id) return CurrentUser;
        return await this.LookupAsync<ProjectUser>(userId);
    }

    public IAsyncEnumerable<IProjectUser> GetUsers()
    {
        // This cast throws if UserTable doesn't support IReadOnlyOfflineTable<ProjectUserEntity>.
        // Unlike GetUser, nothing checks for a null table here.
        return ((IReadOnlyOfflineTable<ProjectUserEntity>)UserTable).GetAsyncItems();
    }

    public DateTime LastLocalChange { get; protected set; }

    public event EventHandler<DataObjectChangedEventArgs>? DataChanged;
    
    /// <summary>
    /// Gets the <see cref="Link"/> objects which target the given <paramref name="record"/>.
    /// </summary>
    /// <returns>A <see cref="IReadOnlyList{Link}"/> containing the <see cref="Link"/> objects targeting the given <paramref name="record"/>.</returns>
    public async Task<IReadOnlyList<Link>> GetLinksToRecord(Record record)
    {
        var linkEntities = 
            LinkTable.Where(l => l.TargetRecordId == record.Id)
                .ToAsyncEnumerable();
                
        var links = new List<Link>();
        await foreach (var linkEntity in linkEntities)
        {
            // Links go through the cache so every caller shares one instance per entity.
            links.Add(await Cache.GetOrCreate<Link>(linkEntity, this));
        }
        return links;
    }
}
