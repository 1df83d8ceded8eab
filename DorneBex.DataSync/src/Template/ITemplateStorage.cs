using System.Diagnostics.CodeAnalysis;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;
using Microsoft.Extensions.Logging;
using DorneBex.DataSync.Template;

namespace DorneBex.DataSync.Template;

/// <summary>
/// Abstract Storage for the template data
/// </summary>
public interface ITemplateStorage
{
    /// <summary>
    /// Gets or Sets the Logger for handling messages when interacting with Storage.
    /// </summary>
    ILogger Logger { get; }
    
    /// <summary>
    /// Asynchronously gets the project hierarchy from storage
    /// </summary>
    /// <returns>A collection of strings representing the project hierarchy</returns>
    Task<string[]> GetProjectHierarchy();

    /// <summary>
    /// Asynchronously gets the root record types of the project
    /// </summary>
    /// <returns>A collection of RecordTypes</returns>
    Task<IReadOnlyCollection<RecordType>> GetRootRecordTypes();

    /// <summary>
    /// Record type traits that belong to the given record type.
    /// </summary>
    Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordType recordType);
    /// <summary>
    /// Record type traits that match a query.
    /// </summary>
    Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordTraitQuery query);

    /// <summary>
    /// Template data entries that match the query, for example saved filters or selectable values.
    /// </summary>
    Task<IReadOnlyCollection<TemplateData>> GetTemplateData(TemplateDataQuery query);
    
    /// <summary>
    /// Asynchronously adds a template UintaObject to storage 
    /// </summary>
    /// <param name="data">The item to add to storage</param>
    Task Insert<T>(T data) where T : UintaObject;
        
    /// <summary>
    /// Asynchronously updates a template UintaObject that is present in storage 
    /// </summary>
    /// <param name="data">The item to update</param>
    Task Update<T>(T data) where T : UintaObject;
        
    /// <summary>
    /// Asynchronously Deletes a template UintaObject from storage 
    /// </summary>
    /// <param name="data">The item to delete from storage</param>
    Task Delete<T>(T data) where T : UintaObject;
        
    /// <summary>
    /// Asynchronously looks up a template UintaObject by id 
    /// </summary>
    /// <param name="id">The id of the item to lookup</param>
    /// <returns>A record of the queried generic type</returns>
    Task<T> LookupAsync<T>(string id) where T : UintaObject;

    /// <summary>
    /// Finds an object by its reserved name instead of by its id, since reserved names stay the
    /// same across projects.
    /// </summary>
    Task<T> LookupReservedAsync<T>(string reservedName) where T : UintaObject;

    /// <summary>
    /// Asynchronously gets all traits associated with a RecordType
    /// </summary>
    /// <param name="recordType">The RecordType to query</param>
    /// <returns>A collection of Traits</returns>
    Task<IReadOnlyCollection<Trait>> GetTraits(RecordType recordType);

    /// <summary>
    /// Asynchronously gets all traits associated with a recordTypeId
    /// </summary>
    /// <param name="recordTypeId">The id of the RecordType to query</param>
    /// <returns>A collection of Traits</returns>
    Task<IReadOnlyCollection<Trait>> GetTraits(string recordTypeId);

    /// <summary>
    /// Allows for searching based on trait query
    /// </summary>
    /// <param name="queryData">The query object for search criteria</param>
    /// <returns></returns>
    Task<IReadOnlyCollection<Trait>> GetTraits(TraitQuery queryData);

    /// <summary>
    /// Gets immediate child record types 
    /// </summary>
    /// <param name="recordType">The RecordType to query</param>
    /// <param name="recurse">When true, recursively fetches all RecordTypes in the branch matching the provided RecordType as its root</param>
    /// <returns>A list of record types</returns>
    Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(RecordType recordType, bool recurse = false);

    /// <summary>
    /// Gets immediate child record types 
    /// </summary>
    /// <param name="recordTypeId">The id of the RecordType to query</param>
    /// <param name="recurse">When true, recursively fetches all RecordTypes in the branch matching the provided RecordType as its root</param>
    /// <returns>A list of record types</returns>
    Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(string recordTypeId, bool recurse = false);

    /// <summary>
    /// Asynchronously gets the terminus RecordTypes which do *not* have child RecordTypes
    /// </summary>
    /// <param name="recordType">The RecordType to start the traversal</param>
    /// <returns>A collection of RecordTypes</returns>
    Task<IReadOnlyCollection<RecordType>> GetLeafRecordTypes(RecordType recordType);

    /// <summary>
    /// Asynchronously gets all child record types that have the specified relation to the given record type
    /// </summary>
    /// <param name="recordType">The record type to evaluate</param>
    /// <param name="relatedRecordType">The potentially related record type</param>
    /// <returns>A list of record types</returns>
    Task<IReadOnlyCollection<RecordType>> GetChildRecordTypesWithRelationship(RecordType recordType, RecordType relatedRecordType);

    /// <summary>
    /// Asynchronously gets the RecordTypes in the project
    /// </summary>
    /// <returns></returns>
    Task<IReadOnlyList<RecordType>> GetRecordTypes();

    /// <summary>
    /// Asynchronously determines whether a RecordTypeTrait has data. This includes captured data and references to other tables.
    /// </summary>
    /// <param name="recordTypeTrait">The record type trait to test</param>
    /// <returns>True if data associated with the record type trait is present; otherwise false</returns>
    Task<bool> HasData(RecordTypeTrait recordTypeTrait);

    /// <summary>
    /// Asynchronously determines whether a trait has data. This includes captured data and references to other tables.
    /// </summary>
    /// <param name="trait">The trait to test</param>
    /// <param name="recordTypeId">Optional value to specify only a trait in a specific record type to be testest</param>
    /// <returns>True if data associated with a trait is present in the given record type; otherwise false</returns>
    Task<bool> HasData(Trait trait, string? recordTypeId = null);

    /// <summary>
    /// Asynchronously determines whether a RecordType has data. This includes captured data and references to other tables.
    /// </summary>
    /// <param name="recordType">The record type to test</param>
    /// <param name="recordsOnly">If true, data collected at the template level will not be considered (favorites lists etc.)</param>
    /// <returns>True if data associated with the RecordType is present; otherwise false</returns>
    Task<bool> HasData(RecordType recordType, bool recordsOnly = false);

    /// <summary>
    /// Asynchronously determines of a RecordType is a descendant of another RecordType using the label
    /// </summary>
    /// <param name="recordType">RecordType to check</param>
    /// <param name="recordTypeId">The id of the RecordType that may or may not be a parent of RecordType</param>
    /// <returns>True if recordType has the label in its ancestors, otherwise false</returns>
    Task<bool> IsDescendent(RecordType recordType, string recordTypeId);

    /// <summary>
    /// Asynchronously determines the RecordTypes that have a defined relationship to the given RecordType
    /// </summary>
    /// <param name="recordType">The RecordType to test</param>
    /// <returns>A collection of RecordTypes that have a relationship to the provided RecordType</returns>
    Task<IReadOnlyCollection<RecordType>> GetRelatedRecordTypes(RecordType recordType);

    /// <summary>
    /// Asynchronously gets all external RecordTypeTraits associated with a RecordType using the label 
    /// </summary>
    /// <param name="recordType">The RecordType to check</param>
    /// <returns>A collection of RecordTypeTraits</returns>
    Task<IReadOnlyCollection<RecordTypeTrait>> GetExternalRelationships(RecordType recordType);

    /// <summary>
    /// Asynchronously gets all external and relationship info for the provided RecordType
    /// </summary>
    /// <param name="recordType">The RecordType to query</param>
    /// <returns>A tuple containing the relationships</returns>
    Task<(IReadOnlyList<RecordType> recordTypes, IReadOnlyList<RecordTypeTrait> relationships)> GetRelationships(RecordType recordType);

    /// <summary>
    /// The data storage paired with this template storage. Null when no data storage is attached.
    /// </summary>
    IDataStorage? GetDataStorage();
        
    /// <summary>
    /// Event raised by meta storage when a template magically changes, e.g. when an associated core trait is updated because a related reserved data object was updated in this or another project. Only triggered by storage managed by the datasync server, but events triggered by this package are proxied between all packages.
    /// </summary>
    event EventHandler<DataObjectChangedEventArgs>? DataChanged;

    /// <summary>
    /// Gets the actual time of the last local change.
    /// </summary>
    DateTime LastLocalChange { get; }

    /// <summary>
    /// Returns null when there is no template to export. The cancellation token is optional and
    /// nullable.
    /// </summary>
    Task<ProjectTemplate?> ExportTemplate(CancellationToken? cancellationToken = null);
}
