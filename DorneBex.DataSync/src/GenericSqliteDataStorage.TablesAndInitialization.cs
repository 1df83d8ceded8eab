using System.Data;
using System.Linq.Expressions;
using System.Text;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Template;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
//TMP using static DorneBex.DataSync.Model.Helpers.StringHelpers;

namespace DorneBex.DataSync;

/// <summary>
/// GenericSqliteDataStorage defines the common logic for storing project data
/// in a Sqlite database through a <see cref="GenericSqliteConnection"/>.
/// </summary>
#pragma warning disable CS0618 // Type or member is obsolete
public partial class GenericSqliteDataStorage : ICachedDataStorage, ITransactionalStorage
#pragma warning restore CS0618 // Type or member is obsolete
{
  /// <summary>
  /// Loads the specified template into this storage.
  /// </summary>
  /// <param name="template"></param>
  public async Task LoadTemplate(ProjectTemplate template)
  {
    Logger.LogInformation($@"Inserting template {template.TemplateInfo.Name} into {ActiveDatabaseName}");

    //we need to do this so that our traits are in the database.
    ProjectTemplateCache proj = await ProjectTemplateDatabase.LoadProjectTemplate(template, this, false);

    foreach (var item in template.RecordTypes)
    {
      // Only items that are not yet active are remapped. They take the id and stored state loaded
      // from the database, then are tracked so later lookups return this same instance.
      if (!item.IsActive)
      {
        RecordType dbrt = proj.RecordTypeDictionary[item.Id];
        item.SetId(dbrt.Id);
        item.Update(dbrt.ToEntity(), this);

        Cache.TrackDomainObject(item, this);
      }
    }

    foreach (var item in template.Traits)
    {
      if (!item.IsActive)
      {
        Trait dbTrait = proj.TraitDictionary[item.Id];
        item.SetId(dbTrait.Id);
        item.Update(dbTrait.ToEntity(), this);

        Cache.TrackDomainObject(item, this);
      }
    }

    foreach (var item in template.RecordTraits)
    {
      if (!item.IsActive)
      {
        RecordTypeTrait dbRecordTypeTrait = proj.RecordTypeTraitDictionary[item.Id];
        item.SetId(dbRecordTypeTrait.Id);
        item.Update(dbRecordTypeTrait.ToEntity(), this);

        Cache.TrackDomainObject(item, this);
      }
    }
  }

  /// <summary>
  /// Deletes the specified <see cref="RecordType"/> from the database.
  /// </summary>
  /// <param name="recordType"></param>
  public async Task DeleteRecordType(RecordType recordType)
  {
    await DeleteTable(recordType);

    Cache.TryRemove(recordType.ToKey());

    List<UintaObject> removed = [ recordType ];

    //temporarily we delete by iterating through all uinta objects, there is a more efficient way.
    foreach (var cachedData in Cache.Cache)
    {
      if (cachedData.Value.Count > 0)
      {
        // Cache entries hold weak references, so collected targets come back null and are dropped;
        // Distinct stops an object that is tracked more than once from being handled twice.
        IEnumerable<UintaObject> cached = cachedData.Value.Select(t => { t.TryGetTarget(out UintaObject? result); return result; })
                                                          .Where(i => i != null).Distinct();

        switch (cachedData.Key.Item1)
        {
          case UintaDataType.RecordType:
            //delete all subform, subsections, and group object record types that use this deleted record type.
            foreach (var rt in cached.OfType<RecordType>()
                                    .Where(t => t.GroupParentId == recordType.Id || t.SubsectionParentId == recordType.Id).ToArray())
            {
              // The recursion deletes the child's table and dependents and raises its own
              // DataDeleted event, so the child is not added to this method's removed list.
              await DeleteRecordType(rt);
            }
            break;
          case UintaDataType.RecordTypeTrait:
            //delete all traits that use this recordtype, but not if the underlying trait 
            //is used for other lists.
            RecordTypeTrait[] deleteTraits = cached.OfType<RecordTypeTrait>().Where(t => t.RecordTypeId == recordType.Id).ToArray();
            removed.AddRange(deleteTraits);

            foreach (var trait in deleteTraits)
            {
              // The query runs against the stored record type traits. Links belonging to this
              // record type can still show up at this point, which is why the check allows exactly
              // one match.
              var recTraits = (await GetRecordTypeTraits(new RecordTraitQuery(trait.TraitId))).ToList();

              // The underlying trait is deleted only when nothing else uses it. That means no
              // record type trait refers to it, or the only one that does belongs to the record
              // type being deleted.
              if (recTraits.Count == 0 || (recTraits.Count == 1 && recTraits[0].RecordType == recordType))
              {
                Logger.LogDebug($"Delete trait {trait.Id} because no record type traits use it");
                await DeleteTraitEntity(trait.Trait);

                removed.Add(trait.Trait);
              }
            }

            break;
          case UintaDataType.Trait:
            //delete all owner traits that use this recordtype
            Trait[] traits = cached.OfType<Trait>().Where(t => t.RelatedRecordTypeId == recordType.Id).ToArray();

            foreach (var trait in traits)
            {
              await DeleteTraitEntity(trait);
            }

            removed.AddRange(traits);
            break;
          case UintaDataType.TemplateData:
            //delete all templatedata that use this recordtype
            removed.AddRange(cached.OfType<TemplateData>().Where(t => t.RecordTypeId == recordType.Id));
            break;
          case UintaDataType.Record:
            //delete all records that use this recordtype
            removed.AddRange(cached.OfType<Record>().Where(t => t.RecordTypeId == recordType.Id));
            break;
        }
      }
    }

    // The form-tree, related-forms and trait caches are reset only after all cascaded deletes are
    // done, so later reads rebuild them without the deleted types.
    Cache.ResetFormTreeCache();
    Cache.ResetRelatedFormsCache();
    Cache.ResetRecordTypeTraitCache(recordType.Id);

    // One event carries the record type together with every dependent object collected above.
    // DataChanged is raised after DataDeleted.
    RaiseDataDeleted(new DataObjectChangedEventArgs(removed, ChangeType.Delete));
  }

  public async Task DeleteTable(RecordType recordType)
  {
    if (Connections == null)
    {
      throw new InvalidOperationException("Database not initialized");
    }

    // The drop joins a transaction that is already open instead of starting a new one, so it
    // commits or rolls back together with the caller's work.
    await Connections.StartOrContinueTransaction(async args =>
    {
      // Closing brackets are doubled so a record type id containing "]" stays a single quoted
      // identifier. For example, a]b becomes [a]]b].
      string? sql = $"DROP TABLE IF EXISTS [{recordType.Id.Replace("]", "]]")}]";
      await args.Connection.ExecuteAsync(sql);
    });

    Logger.LogInformation($"Removed record type table {recordType.Name}");
  }

  protected internal async Task<IList<JObject>> ExecuteQuery(string sqlStatement, IDictionary<string, object>? parameters = null, 
                                                             string? table = MasterTable, CancellationToken token = default)
  {
    try
    {
      // SQLite errors are logged with the engine's own message and then rethrown unchanged, so
      // callers still see the original exception.
      return await Connections.ExecuteQueryAsync(table, sqlStatement, parameters, token);
    }
    catch (SQLiteException ex)
    {
      Logger.LogError(ex, ex.SqliteMessage);
      throw;
    }
  }

  protected virtual async Task Initialize(LocalStorageInfo info, IProjectUser currentUser, bool create = false)
  {
    //we use the Owner role to load the template.
    //if we're opening an existing template, we should use the user's actual role
    CurrentUser = currentUser.Role == Role.Unassigned ? new ProjectUser(currentUser.Id, currentUser.Name, currentUser.Email, Role.Owner) : currentUser; //the role will be reset based on the template info.
    StorageInfo = info;

    await OpenStorageConnections(info);

    if (create == false)
    {
      // Existing tables are scanned before extended tables are registered, because registration
      // depends on SqlTables already being filled in.
      await FindAvailableTables(Connections);

      //register any extended tables after we find the tables.
      foreach (var table in RecordTables)
      {
        string? extendedTable = IdConventions.GetExtendedRecordTableName(table.Value.RecordType);

        // An extended table is defined only if a real table with that name exists in the schema.
        if (SqlTables?.ContainsKey(extendedTable) ?? false)
        {
          DefineExtendedRecordTable(extendedTable);
        }
      }
    }
    else
    {
      await OnInitializeCreate();
    }

    // Template info is read after the tables are found, since it relies on HasEntityTable and on
    // the settings stored in the database.
    await InitializeProjectTemplateInfo();

    IsInitialized = true;

    RaiseInitialized();
    Logger.LogInformation($@"Initialized SQLite {ActiveDatabaseName} with [{SqlTables?.Count}] tables");
  }

  protected virtual Task OnInitializeCreate()
  {
    return Task.CompletedTask;
  }

  protected async Task InitializeProjectTemplateInfo()
  {
    if (!HasEntityTable)
    {
      Logger.LogDebug("No entity table exists for this project");
      return;
    }

    // ProjectTemplateInfo is cleared first so a value left over from an earlier initialization is
    // never kept. When no stored info exists, it falls back to the database or storage name.
    TemplateInfo? info = await this.GetSetting<TemplateInfo>("template_info");
    ProjectTemplateInfo = null;

    string[] projectHierarchy = await GetProjectHierarchy();

    if (info != null)
    {
      ProjectTemplateInfo = new ProjectTemplateInfo(info, projectHierarchy);
    }
    else
    {
      Logger.LogWarning("No existing template info found to use as ProjectTemplateInfo");
      ProjectTemplateInfo = new ProjectTemplateInfo(new TemplateInfo(ActiveDatabaseName ?? StorageInfo.Name, StorageInfo.Icon ?? 0, StorageInfo.Color), projectHierarchy);
    }
  }

  protected virtual async Task OpenStorageConnections(LocalStorageInfo info)
  {
    // Any connection still open is closed before a new one replaces it, so the old handle is not
    // leaked.
    if (Connections != null)
    {
      Logger.LogError("Previous GeoPackage connection was left open");
      await Connections.CloseAsync();
    }

    Logger.LogInformation($@"Opening SQLite {info.Filepath}");
    Connections = new GenericSqliteConnection(info, Logger, GeospatialConverter);

    await Connections.Initialize();
  }

  /// <summary>
  /// Scans the database schema for all tables and views that exist.  The result is a dictionary 
  /// that contains the table name with the collection of its columns.
  /// </summary>
  /// <returns></returns>
  protected virtual async Task<IReadOnlyDictionary<string, IReadOnlyList<ColumnInfo>>> FindAvailableTables(GenericSqliteConnection connection)
  {
    IList<JObject> tableStatement = await ExecuteQuery(@"SELECT name FROM sqlite_schema WHERE type='table'");
    Dictionary<string, IReadOnlyList<ColumnInfo>> tables = [];

    foreach (JObject row in tableStatement)
    {
      string? tableName = row.Value<string>("name");
      // Rows without a name are skipped rather than added as null keys.
      if (tableName is null)
      {
        continue;
      }

      var columns = await TryGetColumnInfo(tableName, connection);
      if (columns is not null)
      {
        tables.Add(tableName, columns);
      }
    }

    SqlTables = tables;


    // List the views for later.
    IList<JObject> viewStatement = await ExecuteQuery(@"SELECT name FROM sqlite_schema WHERE type='view'");
    foreach (JObject row in viewStatement)
    {
      string? viewName = row.Value<string>("name");
      if (viewName is not null)
      {
        SqlViews.Add(viewName);
      }
    }


    // Find the tables, columns, and associated traits for each record type.
    var tableDictionary = new Dictionary<string, TableInfo>();

    foreach (var table in tables)
    {
      //we already know the entity table is a special case.
      if (table.Key == EntityTable || table.Key == SequenceTable)
      {
        continue;
      }

      tableDictionary[table.Key] = await ToTableInfo(table.Key, table.Value);
    }

    if (HasEntityTable)
    {
      //add any record type that doesn't exist because the table hasn't been created.
      var recordTypeEntityData = await Connections.EntityTable.Where(t => t.EntityType == UintaDataType.RecordType).ToListAsync();

      foreach (var row in recordTypeEntityData)
      {
        // A row is skipped when it has no id, already has a table entry, or has no JSON to
        // deserialize.
        if (row.Id != null && !tableDictionary.ContainsKey(row.Id) && row.EntityJson != null)
        {
          RecordTypeEntity? rt = JsonConvert.DeserializeObject<RecordTypeEntity>(row.EntityJson, JsonSerializeHelper.MetaDataSerializerSettings);
          if (rt == null)
          {
            continue;
          }

          RecordType recordType = await Cache.GetOrCreate<RecordType>(rt, this);
          var RecordTypeTraitData = await FetchRecordTypeTraitInfo(Connections, Array.Empty<TraitInfo>(), recordType);

          tableDictionary[recordType.Id] = new TableInfo(recordType, RecordTypeTraitData, recordType.Id);
        }
      }
    }

    // The record table map is swapped in whole at the end, so readers never see a half-built
    // dictionary.
    _recordTables = tableDictionary;

    return tables;
  }

  /// <summary>
  /// Builds the <see cref="TableInfo"/> for the specified table and its columns.
  /// </summary>
  /// <param name="tableName"></param>
  /// <param name="columns"></param>
  /// <returns></returns>
  protected async Task<TableInfo> ToTableInfo(string tableName, IReadOnlyList<ColumnInfo> columns)
  {
    RecordType recordType = await ConvertTableNameToRecordType(tableName, columns);

    var traits = await ConvertColumnInfoToTraits(tableName, columns, recordType);
    TableInfo ti = new(recordType, traits, tableName);

    if (HasEntityTable && Connections != null)
    {
      //smoosh the extended data into the previous set before the extras.

      var entityTraits = await FetchRecordTypeTraitInfo(Connections, traits, recordType);
      ti = new(recordType, entityTraits, tableName);
    }

    return ti;
  }


  /// <summary>
  /// Converts the Sqlite type of the column to a data type and value type.
  /// </summary>
  /// <param name="columnInfo"></param>
  /// <returns></returns>
  protected virtual(DataType? type, int? valueType) ConvertColumnTypeToDataType(string tableName, ColumnInfo columnInfo)
  {
    return columnInfo.Type.ToDataType();
  }

  /// <summary>
  /// Dispatches the statement necessary to obtain a result set describing all of the columns in the specified 
  /// table.
  /// </summary>
  /// <seealso cref="ColumnInfo"/>
  /// <param name="tableName"></param>
  /// <param name="connection"></param>
  /// <returns></returns>
  protected virtual async Task<IReadOnlyList<ColumnInfo>?> TryGetColumnInfo(string tableName, GenericSqliteConnection connection)
  {
    // The table name is bracket-quoted and its closing brackets doubled, the same escaping used
    // for DROP TABLE.
    IList<JObject> tableInfo = await ExecuteQuery(@$"pragma table_info([{tableName.Replace("]", "]]")}]);");
    return tableInfo.Select(j => j.ToObject<ColumnInfo>()).ToArray();
  }

  protected virtual void RaiseDataInserted(DataObjectChangedEventArgs e)
  {
    DataInserted?.Invoke(this, e);
    RaiseDataChanged(e);
  }

  /// <summary>
  /// Raises <see cref="DataDeleted"/> and then <see cref="DataChanged"/>.
  /// </summary>
  /// <param name="e"></param>
  protected virtual void RaiseDataDeleted(DataObjectChangedEventArgs e)
  {
    DataDeleted?.Invoke(this, e);
    RaiseDataChanged(e);
  }

  protected virtual void RaiseDataUpdated(DataObjectChangedEventArgs e)
  {
    DataUpdated?.Invoke(this, e);
    RaiseDataChanged(e);
  }

  protected virtual void RaiseInitialized()
  {
    Initialized?.Invoke(this, EventArgs.Empty);
  }

  protected virtual void RaiseClosed()
  {
    Closed?.Invoke(this, EventArgs.Empty);
  }

  protected virtual void RaiseDataChanged(DataObjectChangedEventArgs e)
  {
    LastLocalChange = DateTime.Now;
    DataChanged?.Invoke(this, e);
  }

  protected virtual async Task<TableInfo> InsertTable(RecordType recordType, params RecordTypeTrait[] columns)
  {
    // If a TableInfo already exists for this record type, no CREATE statement runs. A default
    // TableInfo built from the given columns is returned instead.
    if (RecordTables.Any(t => t.Value.RecordType == recordType))
    {
      Logger.LogDebug($"Skipping table creation for record type group: {recordType.Id}");
      return CreateDefaultTableInfo();
    }

    string sql = await BuildCreateTableStatement(recordType, columns);
    var tableInfo = CreateDefaultTableInfo();

    await Connections.StartOrContinueTransaction(async args =>
    {
      await args.Connection.ExecuteAsync(sql);
    });

    return tableInfo;

    TableInfo CreateDefaultTableInfo()
    {
      // Without an explicit table name, the TableInfo constructor decides which table is used.
      return new TableInfo(recordType, columns.Select((t, i) => new TraitInfo(t.Trait, ToColumnInfo(t, i), t)).ToArray(), recordType.Id);
    }
  }

  /// <summary>
  /// Appends the column definition of the specified column to the statement.
  /// </summary>
  /// <param name="column"></param>
  /// <param name="hasPrevious"></param>
  /// <param name="sb"></param>
  private static void CreateColumnSql(RecordTypeTrait column, bool hasPrevious, StringBuilder sb)
  {
    string columnName = CreateColumnTypeString(column);

    if (hasPrevious)
    {
      sb.Append(", ");
    }

    sb.Append(columnName);
  }

  private static string CreateColumnTypeString(RecordTypeTrait column, string? columnNameOverride = null)
  {
    string dataType = column.Trait.ToSqliteDataType();
    columnNameOverride ??= IdConventions.ToColumnName(column.Trait);

    return $"[{columnNameOverride}] {dataType}";
  }

  /// <summary>
  /// Two traits can share a column only if the data type, value type, reserved name, metadata,
  /// related record type and description all match. The display name may differ.
  /// </summary>
  private static bool TraitCanBeReused(Trait trait, Trait existingTrait)
  {
    if (trait.DataType != existingTrait.DataType)
    {
      return false;
    }
    if (trait.ValueType != existingTrait.ValueType)
    {
      return false;
    }
    if (trait.ReservedName != existingTrait.ReservedName)
    {
      return false;
    }
    if (trait.MetaData != existingTrait.MetaData)
    {
      return false;
    }
    if (trait.RelatedRecordTypeId != existingTrait.RelatedRecordTypeId)
    {
      return false;
    }
    if (trait.Description != existingTrait.Description)
    {
      return false;
    }

    //intentionally not checking name.
    return true;
  }

  /// <summary>
  /// Before this method is returned, all of the record trait data must be cached,
  /// unless it has already been tracked.
  /// </summary>
  /// <param name="r"></param>
  protected void EnsureRecordTraitDataCached(Record r)
  {
    // If the record has no cached domain objects, only its raw entities are pushed to the cache.
    // Otherwise each cached item's entity is updated, and an item is refreshed from its entity
    // only when it is newly tracked.
    if (r.CachedTraitData == null)
    {
      foreach (var entity in r.TraitDataEntities.Values)
      {
        Cache.Update(entity, this);
      }
    }
    else
    {
      foreach (var item in r.CachedTraitData.Values)
      {
        Cache.Update(item.Entity, this);

        if (Cache.TrackDomainObject(item, r))
        {
          item.Update(item.Entity, this);
        }
      }
    }
  }

  private async Task DeleteRecord(Record record)
  {
    if (Connections == null)
    {
      throw new InvalidOperationException();
    }

    long rowid = IdConventions.GetRowIdFromRecord(record);
    string table = record.RecordTypeId;

    // Records are addressed by SQLite's oid, the row id worked out from the record, inside the
    // table named after the record type id.
    await Connections.ExecuteAsync($@"DELETE FROM [{table.Replace("]", "]]")}] WHERE oid = ?", rowid);
  }

  private async Task InsertTemplateData(TemplateData templateData)
  {
    await InsertOrReplaceUintaEntityMetaData(templateData);
  }

  private async Task CreateAttachmentTable()
  {
    // base64 will take care of encoding for us, so the data can be binary.
    // if we encode ourselves, we'd like to use a BLOB, but .NET wants us to
    // cast utf8 bytes to a string but then it includes a \0 in the source.
    string sql = @"CREATE TABLE IF NOT EXISTS [uinta_attachment] ([id] TEXT NOT NULL PRIMARY KEY, [recordId] TEXT, [index] INTEGER, [name] TEXT, [mimeType] TEXT, [isUploaded] BOOLEAN, [data] BLOB)";

    await Connections.ExecuteAsync(sql);

    IReadOnlyList<ColumnInfo>? columns = await TryGetColumnInfo("uinta_attachment", Connections);
    // The attachment table is registered in SqlTables right after it is created. An empty column
    // list is stored if the schema lookup returns nothing.
    SqlTables["uinta_attachment"] = columns?.ToArray() ?? [];
  }

  /// <summary>
  /// Returns the trait with the specified id.  This method is O(n), because it flattens
  /// every trait into one giant collection before finding the first instance of the trait.
  /// </summary>
  /// <param name="id">Id of the desired trait</param>
  /// <returns></returns>
  private Trait? GetTrait(string id)
  {
    // The first match wins, so if several tables hold the same trait, the one found earliest in
    // RecordTables is returned.
    return RecordTables.Values.SelectMany(t => t.Columns).FirstOrDefault(c => c.Trait.Id == id)?.Trait;
  }
}

#pragma warning restore CS0618 // Type or member is obsolete
