using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;

namespace DorneBex.DataSync;

/// <summary>
/// Adds an object cache and change tracking over the SQLite store. Callers must keep the cache and
/// store consistent.
/// </summary>
internal interface ICachedDataStorage : IDataStorage, ITemplateStorage
{
    public DataStorageCache Cache { get; }

    public IGenericSqlite Store { get; }

    public string DefaultTableName { get; }

    /// <summary>
    /// Determines whether or not the given data object is currently tracked.
    /// </summary>
    /// <param name="uintaObject">The object to check.</param>
    /// <returns>True if the data object is being tracked; otherwise false.</returns>
    bool IsTracked(UintaObject uintaObject);

    /// <summary>
    /// Removes a given data object from tracking.
    /// The data object will be returned to an unchanged state.
    /// </summary>
    /// <param name="uintaObject">The object to stop tracking.</param>
    /// <returns>True if the data object was being tracked and is no longer; otherwise false.</returns>
    bool StopTracking(UintaObject uintaObject);

    /// <summary>
    /// Removes a given data object from tracking.
    /// The data object will be returned to an unchanged state.
    /// By default the entity is moved to the <code>default</code> state before being removed from tracking.
    /// This can be prevented by passing <code>false</code> to <code>dispose</code>.
    /// </summary>
    /// <param name="type">The type of the object to stop tracking.</param>
    /// <param name="id">The ID of the object to stop tracking.</param>
    /// <param name="dispose">If true, the entity is moved to the <code>default</code> state before being removed from tracking.</param>
    /// <returns>True if the data object was being tracked and is no longer; otherwise false.</returns>
    bool StopTracking(UintaDataType type, string id, bool dispose = true);

    /// <summary>
    /// Inserts a Data Object that is not a UintaRecordData into the local SQLite database.
    /// </summary>
    /// <param name="traitData">The TraitData to insert.</param>
    /// <param name="recordId">The recordId for this TraitData.</param>
    /// <returns>Returns whether the operation succeeded.</returns>
    Task<bool> Insert(TraitDataBase traitData, string recordId);

    /// <summary>
    /// Attempts to retrieve from the cache the Data Object of the given type and with the given ID.
    /// </summary>
    /// <typeparam name="T">The Type of the Data Object to retrieve.</typeparam>
    /// <param name="entityType">The type of the entity to retrieve from the cache.</param>
    /// <param name="id">The ID of the Data Object to retrieve.</param>
    /// <returns>The Data Object, or null if not found in the cache.</returns>
    T? TryGetFromCache<T>(UintaDataType entityType, string id) where T : class;

    /// <summary>
    /// Performs a batch upsert of a set of Data Objects.
    /// </summary>
    /// <typeparam name="T">The Type of the Data Objects.</typeparam>
    /// <param name="dataObjects">A collection of unique data objects to insert or update.</param>
    /// <param name="updateOperationQueue">If true, the data objects are added to the operation queue.</param>
    /// <param name="reinitializeOperationQueue">If updateOperation is true, this indicates whether the operation queue is reinitialized.</param>
    /// <returns>A task to wait on that completes when the batch operation is finished.</returns>
    Task BatchUpsert<T>(IEnumerable<T> dataObjects, bool updateOperationQueue, bool? reinitializeOperationQueue = null) where T : UintaObject;
}
