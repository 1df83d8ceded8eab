using Newtonsoft.Json.Linq;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;

namespace DorneBex.DataSync;

/// <summary>
/// Stores application data.
/// </summary>
public interface IDataStorage : ITemplateStorage, ITransactionalStorage
{
    /// <summary>
    /// Raised once storage is usable. Data access before this must not happen.
    /// </summary>
    event EventHandler? Initialized;

    /// <summary>
    /// After Closed, storage needs to be initialized again before any access.
    /// </summary>
    event EventHandler? Closed;

    /// <summary>
    /// Raised for every insert, including ones applied by a pull.
    /// </summary>
    event EventHandler<DataObjectChangedEventArgs>? DataInserted;

    event EventHandler<DataObjectChangedEventArgs>? DataDeleted;

    event EventHandler<DataObjectChangedEventArgs>? DataUpdated;

    /// <summary>
    /// Gets the SRID used by the project or <c>null</c> if not defined.
    /// </summary>
    int? ProjectSrid { get; }

    /// <summary>
    /// Gets the vertical datum configured for the project, or <see cref="VerticalDatum.Undefined"/> if not set.
    /// </summary>
    VerticalDatum ProjectVerticalDatum { get; }

    /// <summary>
    /// Gets the configured geoid model reference, or <c>null</c> if not set.
    /// </summary>
    GeoidModelReference? ProjectGeoidModel { get; }

    /// <summary>
    /// Updates the project's vertical datum and geoid model reference.
    /// </summary>
    /// <param name="datum">The new vertical datum.</param>
    /// <param name="geoidModel">The geoid model reference, or <c>null</c>.</param>
    Task UpdateProjectVerticalDatumAsync(VerticalDatum datum, GeoidModelReference? geoidModel);

    /// <summary>
    /// Gets a value that determines if this instance has been initialized.
    /// If this value is false, data access is not possible and must be initialized first.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Gets the current active user.
    /// </summary>
    IProjectUser? CurrentUser { get; }

    /// <summary>
    /// Gets the cloud database information.
    /// This is information about the project and cloud service.
    /// Note that this may return null; for example if the user has never connected to the cloud.
    /// Cached offline, this information can be accessed away from the cloud, but will not have up-to-date information.
    /// </summary>
    ProjectTemplateInfo? ProjectTemplateInfo { get; }

    /// <summary>
    /// Gets information about the local storage.
    /// </summary>
    LocalStorageInfo StorageInfo { get; }

    /// <summary>
    /// Gets the filename of the active database.
    /// Note that for virtual databases, this is a GUID.
    /// </summary>
    string ActiveDatabaseName { get; }

    /// <summary>
    /// Gets the full path to the active database.
    /// </summary>
    string ActiveDatabasePath { get; }

    /// <summary>
    /// Fetches an entity in the object cache with the given ID.
    /// This method will NOT use storage to retrieve data.
    /// If the ID is not in the cache, null is returned.
    /// </summary>
    /// <typeparam name="T">The type type of object to return.</typeparam>
    /// <param name="id">The object ID.</param>
    /// <returns>The data object. Null if not found.</returns>
    T? TryGetFromCache<T>(string id) where T : class, IUintaData;

    /// <summary>
    /// Gets a list of all RecordTypeTraits.
    /// </summary>
    /// <param name="recordTypeId">The ID of the record type to search for, or null.
    /// If supplied, only record type traits for the given record type are returned.</param>
    /// <returns>A collection of record type traits.</returns>
    Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(string? recordTypeId);

    /// <summary>
    /// Gets a specific record type trait by record type and trait.
    /// </summary>
    /// <param name="recordType">The record type to search for. Must not be null.</param>
    /// <param name="trait">The trait to search for. Must not be null.</param>
    /// <param name="index">The ordinal index of the record type trait belonging to the given trait and type.</param>
    /// <returns>The Record Type Trait.</returns>
    Task<RecordTypeTrait?> GetRecordTypeTrait(RecordType recordType, Trait trait, int index);

    /// <summary>
    /// Gets a user by ID.
    /// </summary>
    /// <param name="userId">The user ID, which is not the same as user name.</param>
    /// <returns>The <see cref="IProjectUser"/>, or null.</returns>
    Task<IProjectUser?> GetUser(string userId);

    /// <summary>
    /// Queries a list of users in the project.
    /// </summary>
    /// <returns>An async enumerable containing the results of the query.</returns>
    IAsyncEnumerable<IProjectUser> GetUsers();

    /// <summary>
    /// Batch insert or update (upsert) a set of data objects to the database.
    /// The objects must all be unique types, but they don't need to be in the same table.
    /// </summary>
    /// <typeparam name="T">The type of data object being upserted.</typeparam>
    /// <param name="dataobjects">The data objects.</param>
    /// <returns>A task that completes when the upsert is done.</returns>
    Task BatchUpsert<T>(IEnumerable<T> dataobjects) where T : UintaObject;

    /// <summary>
    /// Looks up a given record by name.
    /// </summary>
    /// <param name="name">The name to search for.</param>
    /// <returns>The first record found, or null if not found.</returns>
    Task<Record?> LookupRecordByName(string name);

    /// <summary>
    /// Gets TraitData using a query.
    /// </summary>
    /// <typeparam name="T">The type of TraitData to return.</typeparam>
    /// <param name="queryData">The query for returning TraitData.</param>
    /// <returns>A collection of <see cref="TraitDataBase"/>.</returns>
    Task<ICollection<T>> GetTraitData<T>(TraitDataQuery queryData) where T : TraitDataBase;

    /// <summary>
    /// Gets TraitData using a query.
    /// </summary>
    /// <param name="trait">The trait to search for.</param>
    /// <returns>A collection of <see cref="TraitDataBase"/>.</returns>
    Task<ICollection<TraitDataBase>> GetTraitData(Trait trait);

    /// <summary>
    /// Updates a set of TraitData for a given record.
    /// </summary>
    /// <param name="traitData">The TraitData to update.</param>
    /// <param name="record">The record associated with this TraitData.</param>
    /// <returns>A tsk that completes with the operation is done.</returns>
    Task Update(TraitDataBase traitData, Record record);

    /// <summary>
    /// Inserts a set of TraitData for a given record.
    /// </summary>
    /// <param name="traitData">The TraitData to update.</param>
    /// <param name="record">The record associated with this TraitData.</param>
    /// <returns>A tsk that completes with the operation is done.</returns>
    Task Insert(TraitDataBase traitData, Record record);

    /// <summary>
    /// Gets an asynchronous enumerator for use in looping over records.
    /// Note that records can also be iterated with Linq and the Select method in this class.
    /// </summary>
    /// <param name="recordType">The type of record to iterate.</param>
    /// <returns>An asynchronous enumerator.</returns>
    IAsyncEnumerable<Record> GetRecords(RecordType recordType);

    /// <summary>
    /// Gets all UintaData entities of the given type by searching local storage.
    /// This does not automatically get new content from the cloud database.
    /// Instead, use the synchronized/offline version of this object.
    /// </summary>
    /// <typeparam name="T">The type of entity to search.</typeparam>
    /// <returns>The result as an async enumerable.</returns>
    IAsyncEnumerable<T> FetchAll<T>() where T : UintaObject;

    /// <summary>
    /// Gets all UintaData entities of the given type by searching local storage.
    /// This does not automatically get new content from the cloud database.
    /// Instead, use the synchronized/offline version of this object.
    /// </summary>
    /// <typeparam name="T">The type of entity to search.</typeparam>
    /// <param name="predicate">The predicate to use to search.</param>
    /// <returns>The result as an async enumerable.</returns>
    IAsyncEnumerable<T> FetchWhere<T>(Func<T, bool> predicate) where T : UintaObject;

    /// <summary>
    /// Determines if a record is a descendant of a given type of record.
    /// </summary>
    /// <param name="record">The record to check.</param>
    /// <param name="recordTypeId">The record type the record must be a descendant of.</param>
    /// <returns>True if the record is a descendant of the supplied record type; otherwise false.</returns>
    Task<bool> IsDescendent(Record record, string recordTypeId);

    /// <summary>
    /// Performs a search for Records.
    /// This query uses both current local data and the cloud database at the same time, only returning unique information.
    /// </summary>
    /// <param name="queryData">The data used to search.</param>
    /// <param name="token">An optional cancellation token to abandon this query.</param>
    /// <returns>A list of matching records.</returns>
    Task<IReadOnlyList<Record>> SearchRecords(RecordQuery queryData, CancellationToken? token = null);

    /// <summary>
    /// Performs a search for Records.
    /// This query uses both current local data and the cloud database at the same time, only returning unique information.
    /// </summary>
    /// <param name="originRecord">The base record/site to search within.</param>
    /// <param name="searchString">The string to search within record names.</param>
    /// <param name="sortOption">What column to sort on.</param>
    /// <param name="descending">If true, records are sorted descending.</param>
    /// <param name="limit">The maximum number of records to return.</param>
    /// <param name="token">The token to allow cancelling this operation.</param>
    /// <param name="startDate">The start date of created/updated records to search.</param>
    /// <param name="endDate">The end date of created/updated records to search.</param>
    /// <param name="recordTypes">The records types to return. Pass in none to not filter on record type. </param>
    /// <returns>A list of <see cref="Record"/> objects.</returns>
    /// <exception cref="Exception">Throws an exception related to cloud connectivity.</exception>
    Task<IReadOnlyList<Record>> SearchRecords(
        Record originRecord,
        string? searchString = null,
        SortOption sortOption = SortOption.Name,
        bool descending = false,
        int? limit = null,
        CancellationToken? token = null,
        DateTimeOffset? startDate = null,
        DateTimeOffset? endDate = null,
        params RecordType[] recordTypes);

    /// <summary>
    /// Saves a setting value to both storage and updates the settings cache.
    /// </summary>
    /// <typeparam name="T">The type of object to store.</typeparam>
    /// <param name="primaryKey">The primary key for the setting.</param>
    /// <param name="secondaryKey">The secondary key for the setting</param>
    /// <param name="value">The value to store.</param>
    /// <param name="type">The type of setting to store.</param>
    Task SaveSettingAsync<T>(string primaryKey, string secondaryKey, T value, SettingType type = SettingType.Project);

    /// <summary>
    /// Gets a setting value.
    /// </summary>
    /// <param name="primaryKey">The primary key for the setting.</param>
    /// <param name="secondaryKey">The secondary key for the setting.</param>
    /// <param name="type">Filter by setting type. If null, all settings with this key are returned.</param>
    /// <returns>The setting.</returns>
    Task<Setting?> GetSetting(string primaryKey, string secondaryKey, SettingType? type = null);

    /// <summary>
    /// Removes a setting.
    /// </summary>
    /// <param name="primaryKey">The primary key for the setting.</param>
    /// <param name="secondaryKey">The secondary key for the setting.</param>
    /// <param name="type">The setting type to delete.</param>
    Task DeleteSetting(string primaryKey, string? secondaryKey = null, SettingType type = SettingType.Project);

    /// <summary>
    /// Gets setting of any type with a specific key.
    /// </summary>
    /// <param name="primaryKey">The key of the setting to search for.</param>
    /// <returns>All settings with the given key.</returns>
    Task<IReadOnlyCollection<Setting>> GetSettings(string primaryKey);

    /// <summary>
    /// Gets setting of any type with a specific key.
    /// This ensures that only the specific type is returned, if it can be converted into the type T.
    /// </summary>
    /// <typeparam name="T">The return type for the setting.</typeparam>
    /// <param name="primaryKey">The key of the setting to search for.</param>
    /// <returns>All settings with the given key.</returns>
    Task<IEnumerable<(T Value, string SecondaryKey)>> GetSettings<T>(string primaryKey);

    /// <summary>
    /// Gets the setting value for a given setting that can be serialized to T.
    /// </summary>
    /// <param name="key">The key of the setting to search for.</param>
    /// <param name="secondaryKey">The secondary key for the setting.</param>
    /// <param name="type">The setting type to search for.</param>
    /// <returns>The value of the setting, or default.</returns>
    Task<T?> GetSetting<T>(string key, string? secondaryKey = null, SettingType? type = null);

    /// <summary>
    /// Gets a list of links to a given record.
    /// </summary>
    /// <param name="record">The record to search for links to.</param>
    /// <returns>A list of links.</returns>
    Task<IReadOnlyList<Link>> GetLinksToRecord(Record record);

    /// <summary>
    /// Executes an SQLite query statement, returning a collection of <see cref="JObject"/> results.
    /// </summary>
    /// <param name="tableName">The name of the table to query. The primary table should be the first joined table, if there are multiple joins.</param>
    /// <param name="sql">The SQLite query statement to execute.</param>
    /// <param name="parameters">Optional parameters to substitute into the query.</param>
    Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object?>? parameters = null);

    /// <summary>
    /// Saves the project template info to storage.
    /// </summary>
    /// <param name="info">The <see cref="ProjectTemplateInfo"/> to save.</param>
    /// <returns>A task that completes when this operation is done.</returns>
    Task SaveProjectTemplateInfo(ProjectTemplateInfo info);

    /// <summary>
    /// Deletes an attachment from the local machine.
    /// This should only be done by the IAttachmentManager, and explicitly won't queue a change to the cloud database.
    /// </summary>
    /// <param name="id">The ID of the attachment to delete.</param>
    /// <returns>A task that completes when the attachment is deleted from the local machine.</returns>
    Task DeleteAttachment(string id);

    /// <summary>
    /// Gets the Record given a TraitData Id
    /// </summary>
    /// <param name="traitDataId">The Trait Data Id.</param>
    /// <returns>The parent record if found, null otherwise.</returns>
    Task<Record?> GetTraitDataRecord(string traitDataId);

    /// <summary>
    /// Checks if an attachment exists.
    /// </summary>
    /// <param name="attachmentId">The id of the attachment.</param>
    /// <returns>True if exists, otherwise false.</returns>
    Task<bool> HasAttachment(string attachmentId);

    /// <summary>
    /// Checks whether or not a given data object exists in storage.
    /// </summary>
    /// <param name="dataType">The type of data object to check for.</param>
    /// <param name="id">The ID of the record to search for.</param>
    /// <returns>true if a data object with the given ID and type exists in local storage.</returns>
    Task<bool> Exists(UintaDataType dataType, string id);

    /// <summary>
    /// Promptly deletes all the local attachment data for the given record and all of its children.
    /// This will NOT queue the attachment for deletion from the cloud (see IAttachmentManager.Delete)
    /// </summary>
    /// <param name="record">The record or record tree from which to delete attachments.</param>
    /// <returns>A task that completes when the attachments are deleted.</returns>
    Task DeleteLocalAttachments(Record record);

    /// <summary>
    /// Performs cleanup for records which are children of records of a specific record type which don't exist (any longer).
    /// This is a tree-aware prune exactly like the one executed after a pull from the cloud.
    /// </summary>
    /// <param name="recordTypeId">The record type ID to cleanup.</param>
    /// <returns>A task that completes when the cleanup is done.</returns>
    Task DeleteOrphanedRecords(string recordTypeId);

    /// <summary>
    /// Gets the count of locally-stored objects for the given type without loading all into memory.
    /// </summary>
    /// <typeparam name="T">The type of entity (Record, Link, Attachment, etc.).</typeparam>
    /// <returns>The number of objects stored locally.</returns>
    Task<long> GetLocalCount<T>() where T : UintaData;
}
