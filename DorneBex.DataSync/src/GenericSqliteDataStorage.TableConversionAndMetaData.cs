/*
 * Maps SQLite tables and columns to record types and traits, preferring metadata stored as JSON in
 * the entity table and falling back to defaults derived from the schema, and registers the
 * resulting domain objects in Cache. It also stores and looks up entity metadata by (type, id),
 * removes links by rewriting the source record's trait data, filters trait data across records,
 * and builds column SQL with foreign-key references. It assigns unique record type ids and
 * resolves record ids of the form "recordTypeId_rowId" to rows in a table or its extended view.
 * Metadata writes go through InsertOrReplaceUintaEntityMetaData, which creates the entity table
 * the first time it is needed.
 */
using DorneBex.DataSync.Exceptions;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using System.Diagnostics;
using System.Text;
using System.Transactions;
using LinqExpression = System.Linq.Expressions.Expression;

namespace DorneBex.DataSync;
partial class GenericSqliteDataStorage
{
	/// <summary>
	/// On a cache miss, a stored RecordType entity keyed by the table name is used if one exists.
	/// Otherwise a default type is built whose id and name are the table name, whose icon comes
	/// from the columns and whose colour comes from the name. On a cache hit, the cached object is
	/// returned.
	/// </summary>
	private async Task<RecordType> ConvertTableNameToRecordType(string tableName, IReadOnlyList<ColumnInfo> columns)
	{
		RecordType? recordType;
		if (!Cache.HasCachedId(UintaDataType.RecordType, tableName))
		{
			recordType = null;
			bool foundRecordType = false;
			// Without an entity table there is no stored metadata to read, so the default record
			// type is built.
			if (HasEntityTable && Connections is not null)
			{
				UintaEntityMetaData? entity = await Connections
					.EntityTable
					.Where(t =>
						t.EntityType == UintaDataType.RecordType &&
						t.Id == tableName)
					.FirstOrDefaultAsync();

				if (entity?.EntityJson is not null)
				{
					var recordTypeEntity = JsonConvert.DeserializeObject<RecordTypeEntity>(entity.EntityJson, JsonSerializeHelper.MetaDataSerializerSettings);
					if (recordTypeEntity != null)
					{
						recordType = await Cache.GetOrCreate<RecordType>(recordTypeEntity, this);
						foundRecordType = true;
					}
				}
			}
			// This is also reached when a row exists but its JSON deserializes to null.
			if (!foundRecordType)
			{
				recordType = new RecordType(name: tableName,
					style: new StyleMetaData(
						Icon: GetDefaultIcon(columns),
						Color: tableName.GetColor()),
					subsectionParent: null,
					groupParent: null,
					id: tableName)
				{
					Storage = this,
				};
				Cache.TrackDomainObject(recordType, this);
			}
		}
		else
		{
			recordType = Cache.TryGetCacheObject<RecordType>(tableName)!;
		}
		return recordType!;
	}
	/// <summary>
	/// The first column that maps to DataType.GeoSpatial picks the icon from its value type, and an
	/// unlisted value type gets the same icon as Point. When no column is geospatial, 53 is
	/// returned.
	/// </summary>
	private static int GetDefaultIcon(IReadOnlyList<ColumnInfo> columns)
	{
		foreach (ColumnInfo column in columns)
		{
			var (dataType, valueType) = column.Type.ToDataType();
			if (dataType == DataType.GeoSpatial)
			{
				return valueType switch
				{
					(int)GeoSpatialValueTypes.Point => 4,
					(int)GeoSpatialValueTypes.Line => 72,
					(int)GeoSpatialValueTypes.Polygon => 73,
					(int)GeoSpatialValueTypes.MultiGeometry => 71,
					(int)GeoSpatialValueTypes.Grid => 204,
					_ => 4
				};
			}
		}
		return 53;
	}
	/// <summary>
	/// For each column, the trait comes from the cache, then from the entity table, then from the
	/// column schema. Each trait is joined to the record type by a RecordTypeTrait whose id is the
	/// two ids joined by a dot: record type "trees" and trait "height" give "trees.height".
	/// </summary>
	private async Task<List<TraitInfo>> ConvertColumnInfoToTraits(string tableName, IReadOnlyList<ColumnInfo> columns, RecordType recordType)
	{
		List<TraitInfo> traits = [];
		foreach (ColumnInfo column in columns)
		{
			string traitColumnId = IdConventions.GetTraitId(column);
			var cachedTrait = Cache.TryGetCacheObject<Trait>(traitColumnId);
			if (HasEntityTable && Connections is not null && cachedTrait is null)
			{
				UintaEntityMetaData? entity = await Connections.EntityTable
					.Where(e => e.EntityType == UintaDataType.Trait && e.Id == traitColumnId)
					.FirstOrDefaultAsync();

				if (entity?.EntityJson is not null)
				{
					var TraitEntity = JsonConvert.DeserializeObject<TraitEntity>(entity.EntityJson, JsonSerializeHelper.MetaDataSerializerSettings);
					if (TraitEntity is not null)
					{
						cachedTrait = await Cache.GetOrCreate<Trait>(TraitEntity, this);
					}
				}
			}
			var trait = cachedTrait
			?? await CreateAsNewTrait(tableName, column, traitColumnId);

			// Only traits reporting IsActive false are registered with the cache here; the
			// RecordTypeTrait below is registered in every case.
			if (!trait.IsActive)
			{
				Cache.TrackDomainObject(trait, this);
			}

			RecordTypeTrait recordTypeTrait = new(recordType, trait, id: recordType.Id + "." + trait.Id)
			{
				Storage = this,
			};
			Cache.TrackDomainObject(recordTypeTrait, this);

			traits.Add(new TraitInfo(trait, column, recordTypeTrait));
		}
		return traits;
	}
	/// <summary>
	/// Builds a trait from the column schema alone. An unrecognised column type is logged and
	/// stored as String.
	/// </summary>
	private async Task<Trait> CreateAsNewTrait(string tableName, ColumnInfo column, string traitColumnId)
	{
		var (dataType, valueType) = ConvertColumnTypeToDataType(tableName, column);
		if (dataType == null)
		{
			Logger.LogWarning($"Unknown column data type {tableName}:{column.Name}:{column.Type}");
			dataType = DataType.String;
		}
		string? relatedTypeId = null;
		if (dataType == DataType.Link)
		{
			var fromCol = "from";
			var table = "table";
			var foreignKeyList = await ExecuteQuery($"PRAGMA foreign_key_list([{tableName}]);", null, MasterTable);
			var fkReference = foreignKeyList
				.Select(o =>
				{
					if (o.TryGetValue(fromCol, out var fromName)
					&& fromName.ToString() == column.Name)
					{
						if (o.TryGetValue(table, out var tableName))
						{
							return tableName.ToString();
						}
					}
					return null;
				})
				.FirstOrDefault(r => r != null);
			if (fkReference != null)
			{
				relatedTypeId = fkReference;
			}
			else if (!HasEntityTable)
			{
				Logger.LogWarning("Cannot determine link foreign key reference table");
				dataType = DataType.String;
			}
		}
		return new Trait(name: column.Name, dataType: dataType.Value, id: traitColumnId)
		{
			Storage = this,
			ValueType = valueType,
			ReservedName = column.Name,
			RelatedRecordTypeId = relatedTypeId,
		};
	}
	private async Task InsertSetting(Setting setting)
	{
		await InsertOrReplaceUintaEntityMetaData(setting);
	}
	/// <summary>
	/// Finds the source record's trait data whose values JSON contains the target id as a
	/// substring. A single-valued link trait has its data deleted outright. A list link trait has
	/// every occurrence of the target removed from its values and is then updated.
	/// </summary>
	private async Task DeleteLink(Link link)
	{
		Record? sourceRecord = await LookupRecord(link.RecordId);
		if (sourceRecord is not null)
		{
			var linkTraitsInSource = sourceRecord.TraitDataEntities.Where(t => t.Value.ValuesArrayJson?.Contains(link.TargetRecordId) ?? false);

			foreach (var traitData in linkTraitsInSource)
			{
				var recordTypeTrait = LookupRecordTypeTrait(traitData.Key);
				if (!recordTypeTrait!.Trait.IsListTrait())
				{
					await UpsertRecord(sourceRecord.WithTraitDataDeleted(recordTypeTrait));
					// The record is reloaded after each write so the next trait is changed against
					// the stored state; if the reload finds nothing, the previous copy is kept.
					sourceRecord = await LookupRecord(link.RecordId) ?? sourceRecord;
					continue;
				}
				var convertedData = new LinkTraitData(traitData.Value, recordTypeTrait.Trait, this, null);
				string[] modifiedValues = convertedData.Values.Where(s => s != link.TargetRecordId).ToArray();

#pragma warning disable IDE0017 // Use object initializers
				convertedData = convertedData with
				{
					Values = modifiedValues
				};
#pragma warning restore IDE0017 // Use object initializers
				await Update(convertedData, sourceRecord);
				sourceRecord = await LookupRecord(link.RecordId) ?? sourceRecord;
			}
		}
		else
		{
			Logger.LogWarning("Failed to find source record " + link.RecordId + " to delete link " + link.Id);
		}
	}

	/// <summary>
	/// Returns null when there is no entity table, when no row matches both id and entity type, or
	/// when the row's JSON is null.
	/// </summary>
	private async Task<T?> LookupUintaEntity<T>(string id) where T : UintaObject
	{
		if (!HasEntityTable)
		{
			Logger.LogWarning($"{EntityTable} does not exist to lookup {id}");
			return null;
		}
		UintaDataType type = UintaDataTypeExtensions.GetDataType<T>();

		UintaEntityMetaData? entity = await Connections.EntityTable
			.Where(r => r.Id == id && r.EntityType == type)
			.FirstOrDefaultAsync();

		if (entity?.EntityJson is null)
		{
			return null;
		}

		return await GetConvertedUintaEntity<T>(type, entity.EntityJson);
	}
	/// <summary>
	/// The entity type selects the class to deserialize into. ProjectUser, TraitData, MetaData and
	/// unlisted types produce null. A parsed entity is resolved through Cache.GetOrCreate, so the
	/// caller gets the cached domain object for it.
	/// </summary>
	private async Task<T?> GetConvertedUintaEntity<T>(UintaDataType type, string entityJson) where T : UintaObject
	{
		UintaEntityBase? newEntity = null;
		switch (type)
		{
			case UintaDataType.RecordType:
				newEntity = JsonConvert.DeserializeObject<RecordTypeEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings);
				break;
			case UintaDataType.Trait:
				newEntity = JsonConvert.DeserializeObject<TraitEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings);
				break;
			case UintaDataType.RecordTypeTrait:
				newEntity = JsonConvert.DeserializeObject<RecordTypeTraitEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings);
				break;
			case UintaDataType.TemplateData:
				newEntity = JsonConvert.DeserializeObject<TemplateDataEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings);
				break;
			case UintaDataType.Record:
				newEntity = JsonConvert.DeserializeObject<RecordEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings);
				break;
			case UintaDataType.Link:
				newEntity = JsonConvert.DeserializeObject<LinkEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings);
				break;
			case UintaDataType.Setting:
				newEntity = JsonConvert.DeserializeObject<SettingEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings);
				break;
			case UintaDataType.Attachment:
				newEntity = JsonConvert.DeserializeObject<AttachmentEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings);
				break;
			case UintaDataType.ProjectUser:
				break;
			case UintaDataType.TraitData:
				break;
			case UintaDataType.MetaData:
				break;
			default:
				break;
		}
		if (newEntity is null)
		{
			return null;
		}
		return await Cache.GetOrCreate<T>(newEntity, this);
	}
	/// <summary>
	/// Removes the stored row and the cache entry under the same (type, id) key, so later lookups
	/// can't return the deleted object.
	/// </summary>
	private async Task DeleteUintaEntityMetaData(UintaDataType type, string id)
	{
		await Connections.EntityTable.DeleteAsync(e => e.Id == id && e.EntityType == type);
		Cache.TryRemove((type, id));
	}
	/// <summary>
	/// Substring checks on each record's raw TraitDataJson skip records before the more costly
	/// FetchTraitData call. The id check is case-sensitive and the search text check ignores case.
	/// IsFirst set to TrueOrNull keeps at most one match per record.
	/// </summary>
	private async Task<IEnumerable<T>> FilterTraitData<T>(TraitDataQuery queryData, IEnumerable<Record> records) where T : TraitDataBase
	{
		Stopwatch timer = Stopwatch.StartNew();
		List<T> traitData = [];
		foreach (Record record in records)
		{
			if (queryData.TraitDataId != null && !record.TraitDataJson.Contains(queryData.TraitDataId))
			{
				continue;
			}
			if (queryData.DisplayValueSearchText != null && !record.TraitDataJson.Contains(queryData.DisplayValueSearchText, StringComparison.CurrentCultureIgnoreCase))
			{
				continue;
			}

			IEnumerable<T> matchingTraits = (await record.FetchTraitData()).Values.OfType<T>();
			if (queryData.IsFirst == BooleanColumnQuery.TrueOrNull)
			{
				matchingTraits = matchingTraits.Take(1);
			}
			traitData.AddRange(matchingTraits);
			// The check runs after a whole record's matches are added, so the result can pass
			// Limit. With Limit 10 and 3 matches per record, the count goes 3, 6, 9, 12 and stops
			// at 12.
			if (traitData.Count > queryData.Limit)
			{
				break;
			}
		}
		if (timer.ElapsedMilliseconds > 100)
		{
			Logger.LogError($"Look into where this is being used, because it's an inefficient trait data query {timer.ElapsedMilliseconds}");
		}
		return traitData;
	}
	/// <summary>
	/// Extends the base column SQL for single-valued link traits with a REFERENCES clause to the
	/// related table's oid. The clause is added only when the related record type has no child
	/// record types. If the related table does not exist yet, it is created empty first so the
	/// reference has a target.
	/// </summary>
	private async Task<string> CreateColumnSql(RecordTypeTrait column)
	{
		StringBuilder sb = new();
		CreateColumnSql(column, false, sb);
		if (column.Trait.DataType == DataType.Link && !column.Trait.IsListTrait())
		{
			string relatedTableId = GetRelatedTableId(column);

			var relatedRecordTable = RecordTables[relatedTableId];
			var subtypes = GetChildRecordTypesInternal(relatedRecordTable.RecordType, false);

			if (subtypes.Count == 0)
			{
				if (SqlTables?.ContainsKey(relatedRecordTable.RecordType.Id) != true)
				{
					Logger.LogWarning($"Link trait {column.RecordType.Name}:{column.Trait.Name} referenced a record type {relatedRecordTable.RecordType.Name} that had not yet been created as a table");
					await InsertTable(relatedRecordTable.RecordType, []);
				}
				_ = sb.Append($" REFERENCES [{relatedTableId}](oid)");
			}
			else
			{
				Logger.LogDebug("Skipping foreign key constraint enforcement on " + column.Trait.Name + " to " + relatedTableId);
			}
		}
		return sb.ToString();
	}
	/// <summary>
	/// The id is recomputed from the name before caching. Metadata is stored only when the type has
	/// something beyond its defaults: task or subsection flags, a group parent, a style, a
	/// description or metadata. The table entry keeps the id from before insertion.
	/// </summary>
	private async Task InsertRecordType(RecordType recordType)
	{
		string preInsertId = recordType.Id;
		recordType.SetId(CreateRecordTypeId(recordType));
		Cache.TryRemove(recordType.ToKey());
		if (recordType.IsTask || recordType.IsSubsection || recordType.GroupParentId != null || recordType.Style != StyleMetaData.Empty || recordType.Description != null || recordType.MetaData is not null)
		{
			await InsertOrReplaceUintaEntityMetaData(recordType);
		}
		Cache.TrackDomainObject(recordType, this);
		_recordTables[recordType.Id] = new(recordType, [], preInsertId);
	}
	/// <summary>
	/// Uses the normalized name if neither a record table nor an SQL table already has it.
	/// Otherwise numbered suffixes starting at 2 are tried: if "trees" is taken, "trees_2", then
	/// "trees_3". A null normalized name starts from an empty base, giving "_2".
	/// </summary>
	private string CreateRecordTypeId(RecordType recordType)
	{
		string? normalizedId = JsonSerializeHelper.NormalizeId(recordType.Name, false, true);
		if (normalizedId is not null && !_recordTables.ContainsKey(normalizedId) && SqlTables?.ContainsKey(normalizedId) != true)
		{
			return normalizedId;
		}
		string originalId = normalizedId ?? "";
		int suffixInt = 1;
		while (normalizedId == null || _recordTables.ContainsKey(normalizedId) || (SqlTables?.ContainsKey(normalizedId) ?? false))
		{
			suffixInt++;
			normalizedId = $"{originalId}_{suffixInt}";
		}
		Logger.LogWarning("Found duplicate record type id {0} for record type {1}. Using {2}", originalId, recordType.Name, normalizedId);
		return normalizedId;
	}
	/// <summary>
	/// The entity table is created lazily with primary key (type, id), so InsertOrReplace
	/// overwrites any earlier row for the same object. Its columns are added to SqlTables. The
	/// entity is stamped with the current user's id, or an empty string when there is no user, and
	/// ChangeType.Update, then written to the cache as well.
	/// </summary>
	private async Task InsertOrReplaceUintaEntityMetaData(UintaObject uintaObject)
	{
		if (!HasEntityTable)
		{
			string tableSql = $$"""
				CREATE TABLE [{{EntityTable}}] ([type] TEXT, [id] TEXT, [entity] JSON, PRIMARY KEY ([type], [id]));
				""";
			await Connections.ExecuteAsync(tableSql);
			var columns = await TryGetColumnInfo(EntityTable, Connections);
			SqlTables ??= [];
			SqlTables.Add(EntityTable, columns);
		}
		var entity = uintaObject.ToEntity(CurrentUser?.Id ?? string.Empty, ChangeType.Update);

		string entityJson = JsonConvert.SerializeObject(entity, JsonSerializeHelper.MetaDataSerializerSettings);
		await Connections.InsertOrReplaceAsync(new UintaEntityMetaData()
		{
			EntityType = uintaObject.EntityType,
			Id = uintaObject.Id,
			EntityJson = entityJson
		});
		Cache.TrackDomainObject(uintaObject, this);
		Cache.Update(entity, this);
	}

	/// <summary>
	/// Updates of record types, record type traits, traits and template data are all whole-entity
	/// replacements of the stored metadata.
	/// </summary>
	private async Task UpdateRecordType(RecordType recordType)
	{
		await InsertOrReplaceUintaEntityMetaData(recordType);
	}
	private async Task UpdateRecordTypeTrait(RecordTypeTrait recordTypeTrait)
	{
		await InsertOrReplaceUintaEntityMetaData(recordTypeTrait);
	}
	private async Task UpdateTrait(Trait trait)
	{
		await InsertOrReplaceUintaEntityMetaData(trait);
	}
	private async Task UpdateTemplateData(TemplateData templateData)
	{
		await InsertOrReplaceUintaEntityMetaData(templateData);
	}


	private RecordTypeTrait? LookupRecordTypeTrait(string id)
	{
		return LookupTraitInfoByRecordTypeTraitId(id)?.RecordTypeTrait;
	}
	/// <summary>
	/// Linear scan over every column of every record table; returns null when no RecordTypeTrait
	/// has the id.
	/// </summary>
	private TraitInfo? LookupTraitInfoByRecordTypeTraitId(string recordTypeTraitId)
	{
		return RecordTables.Values.SelectMany(t => t.Columns).FirstOrDefault(c => c.RecordTypeTrait.Id == recordTypeTraitId);
	}

	/// <summary>
	/// The text after the last underscore is the row id and everything before it is the record type
	/// id. For example, "my_trees_42" gives "my_trees" and 42. A missing underscore or a
	/// non-numeric tail throws FormatException. A missing table or view returns null.
	/// </summary>
	private async Task<Record?> LookupRecord(string id)
	{
		// Throw exceptions
		if (!id.Contains('_'))
		{
			throw new FormatException("Invalid ID format for record lookup: " + id);
		}

		// Parse out original row id
		int lastUnderscoreIndex = id.LastIndexOf('_');
		if (!long.TryParse(id[(lastUnderscoreIndex + 1)..], out long rowId))
		{
			throw new FormatException("Failed to parse row ID from record ID " + id);
		}

		// Find the table
		string recordTypeId = id[..lastUnderscoreIndex];
		string tableName = GetRecordTableName(recordTypeId);
		if (SqlTables?.ContainsKey(tableName) != true && !SqlViews.Contains(tableName))
		{
			return null;
		}
		// For a view name ending in "_view", the name with "_view" removed is passed to
		// ExecuteQuery; for a plain table, MasterTable is passed instead.
		string escapedTableName = tableName.EndsWith("_view")
			? tableName.Replace("_view", string.Empty)
			: MasterTable;

		// Lookup the record
		IList<JObject> results = await ExecuteQuery($"select oid as '{RowIdAlias}',* from [{tableName}] where [oid] = '{rowId}'", null, escapedTableName);
		var tableInfo = RecordTables[recordTypeId];

		var row = results.FirstOrDefault();
		if (row is null)
		{
			return null;
		}
		return await ConvertToRecord(row, tableInfo.RecordType, tableInfo.Columns.Select(c => c.RecordTypeTrait).ToList());
	}
	/// <summary>
	/// Prefers the record type's extended record view when that view exists, and otherwise uses the
	/// record type id as the table name.
	/// </summary>
	private string GetRecordTableName(string recordTypeId)
	{
		if (RecordTables.ContainsKey(recordTypeId))
		{
			string recordViewName = RecordTables[recordTypeId].RecordType.GetExtendedRecordViewTableName();
			if (SqlViews.Contains(recordViewName))
			{
				return recordViewName;
			}
		}
		return recordTypeId;
	}
}
