/*
 * Provides the trait-data, settings, count, existence, attachment and open/close members of the
 * SQLite-backed cached storage. Trait-data queries take their rows from one of three sources: a
 * single record, a record search on a non-empty trait, or a lookup by id. The first two then
 * narrow the results in memory. Inserts and updates write through the record, then point the
 * caller's trait data object at the stored id and track it again in Cache. Settings are entity
 * rows whose id is built from the primary key, secondary key, type and current user. Open and
 * Create both run Initialize, while CloseAsync and Dispose clear RecordTables, SqlTables and the
 * cache and set Connections to null.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Humanizer;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using SQLite;

using Path = System.IO.Path;

namespace DorneBex.DataSync
{
	public partial class GenericSqliteDataStorage : ICachedDataStorage
	{
		/// <summary>
		/// The source is chosen by precedence: RecordId, then TraitId, then TraitDataId, and it
		/// throws when none is set. Only the first two paths reach the trait, text and limit
		/// filters below. The TraitDataId path returns at once and ignores those fields.
		/// </summary>
		public async Task<ICollection<T>> GetTraitData<T>(TraitDataQuery queryData) where T : TraitDataBase
		{
			IEnumerable<T> searchResults;
			if (queryData.RecordId != null)
			{
				var record = await LookupAsync<Record>(queryData.RecordId);
				// A missing record gives an empty array, not null.
				if (record == default)
				{
					return Array.Empty<T>();
				}

				var traitData = await record.FetchTraitData();

				// OfType keeps only values of type T, so trait data of other types on the record
				// is dropped.
				searchResults = traitData.Values.OfType<T>();
			}
			else if (queryData.TraitId != null)
			{
				// The search keeps records whose value for this trait is not null or empty.
				// FilterTraitData then takes the items of type T from them.
				var recordQuery = new RecordQuery
				{
					TraitFilters = new []
					{
						new TraitFilter(queryData.TraitId, null)
						{
							Comparison = Comparison.IsNotNullOrEmpty,
						}
					},
				};

				var records = await SearchRecords(recordQuery);

				var filteredRecords = await FilterTraitData<T>(queryData, records);
				searchResults = filteredRecords;
				Logger?.LogDebug($"Finished generic {typeof(T)} query");
			}
			else if (queryData.TraitDataId != null)
			{
				// Lookup by ID
				var traitData = await LookupAsync<T>(queryData.TraitDataId);
				if (traitData != default)
				{
					return new List<T> { traitData };
				}

				return Array.Empty<T>();
			}
			else
			{
				throw new NotImplementedException("Cannot yet search trait data without a record ID or trait ID specified.");
			}

			// In the record path this narrows the record's trait data to the requested trait. In
			// the trait path it applies the same check again to what FilterTraitData returned.
			if (queryData.TraitId != null)
			{
				searchResults = searchResults.Where(t => t.TraitId == queryData.TraitId);
			}

			if (queryData.DisplayValueSearchText != null)
			{
				// The match is a case-insensitive substring test in the current culture, so "ab"
				// matches "xABy". Items with null DisplayText never match.
				searchResults = searchResults.Where(t => t.DisplayText != null && t.DisplayText.Contains(queryData.DisplayValueSearchText, StringComparison.CurrentCultureIgnoreCase));
			}

			if (queryData.Limit != null)
			{
				// Take runs after every filter, so a Limit of 5 returns the first five survivors
				// in source order.
				searchResults = searchResults.Take(queryData.Limit.Value);
			}

			return searchResults.ToArray();
		}

		/// <summary>
		/// Only tables with a column for this trait are searched, each restricted to its own record
		/// type and to records where the trait is not empty. Each record's full trait data is then
		/// fetched and filtered by Trait equality. This costs one search per matching table plus
		/// one fetch per record, and results from all tables go into one list.
		/// </summary>
		public async Task<ICollection<TraitDataBase>> GetTraitData(Trait trait)
		{
			var traitDataMatches = new List<TraitDataBase>();
			foreach (var tableInfo in RecordTables.Values)
			{
				if (!tableInfo.Columns.Any(t => t.Trait == trait))
				{
					continue;
				}

				var recordQuery = new RecordQuery
				{
					RecordTypeFilters = new[] { tableInfo.RecordType.Id },
					TraitFilters = new[]
					{
						new TraitFilter(trait.Id, null)
						{
							Comparison = Comparison.IsNotNullOrEmpty,
						}
					},
				};

				var records = await SearchRecords(recordQuery);

				foreach (var record in records)
				{
					var allTraitData = await record.FetchTraitData();
					traitDataMatches.AddRange(allTraitData.Values.Where(t => t.Trait == trait));
				}
			}

			return traitDataMatches;
		}

		#region Update

		/// <summary>
		/// ReplaceTraitData returns an untracked copy of the record that holds the new trait data.
		/// That copy is what gets saved.
		/// </summary>
		public async Task Update(TraitDataBase traitData, Record record)
		{
			// Update the record and get replacement object that isn't tracked
			var replaceRecord = record.ReplaceTraitData(traitData);

			await Update(replaceRecord);

			// For inactive trait data, the caller's object takes its id and values from the saved
			// copy's entity with the same TraitId, then is tracked against the original record.
			// First throws if no such entity exists.
			if (!traitData.IsActive)
			{
				// Set IDs on tracked object from untracked replacement objects
				var traitEntity = replaceRecord.TraitDataEntities.First(t => t.Value.TraitId == traitData.TraitId).Value;
				traitData.SetId(traitEntity.Id);
				traitData.Update(traitEntity, this);

				Cache.TrackDomainObject(traitData, record);
			}

			// Untrack the record to avoid stale data
			StopTracking(replaceRecord);
		}

		#endregion

		#region Insert

		/// <summary>
		/// After the insert, the object is untracked so it can be tracked again under the id the
		/// record assigned.
		/// </summary>
		public async Task Insert(TraitDataBase traitData, Record record)
		{
			await DataStorage.Insert(traitData, record, this);
			StopTracking(traitData);

			// The inserted entry is found by matching both TraitId and UpdatedAt. First throws
			// when no entry matches.
			var kvp = record.TraitData.First(t => t.Value.TraitId == traitData.TraitId && t.Value.UpdatedAt == traitData.UpdatedAt);

			// This seems weird, but stop tracking and reset the ID to make sure follow up calls work with primary key changes
			traitData.SetId(IdConventions.GetTraitDataId(record.Id, kvp.Key));
			// The object is tracked again under the id built from the record id and the entry key.
			Cache.TrackDomainObject(traitData, record);
		}
		#endregion

		#region Records by RecordType

		public async IAsyncEnumerable<Record> GetRecords(RecordType recordType)
		{
			// An unknown record type id yields an empty sequence rather than an exception.
			if (RecordTables.GetValueOrDefault(recordType.Id) is not { } tableMap)
			{
				yield break;
			}

			// The rows of the record type's table are read and converted by EnumerateRecords
			// (GenericSqliteDataStorage.RecordConversion.cs).
			await foreach (var record in EnumerateRecords(tableMap.RecordType))
			{
				yield return record;
			}
		}


		#endregion

		public Task<bool> IsDescendent(Record record, string recordTypeId)
		{
			return DataStorage.IsDescendent(this, record.RecordType, recordTypeId);
		}

		public event EventHandler? Initialized;

		#region Close

		public event EventHandler? Closed;

		#endregion

		#region Counts

		/// <summary>
		/// Throws before any query when there is no connection. Every entity kind except Record is
		/// counted by EntityType in the shared entity table.
		/// </summary>
		public async Task<long> GetLocalCount<T>()
			where T : UintaData
		{
			if (Connections == null)
			{
				throw new InvalidOperationException("Database connection not initialized");
			}

			switch (UintaDataTypeExtensions.GetDataType<T>())
			{
				case UintaDataType.RecordType:
					return await Connections.EntityTable.Where(t => t.EntityType == UintaDataType.RecordType).CountAsync();
				case UintaDataType.Trait:
					return await Connections.EntityTable.Where(t => t.EntityType == UintaDataType.Trait).CountAsync();
				case UintaDataType.RecordTypeTrait:
					return await Connections.EntityTable.Where(t => t.EntityType == UintaDataType.RecordTypeTrait).CountAsync();
				case UintaDataType.TemplateData:
					return await Connections.EntityTable.Where(t => t.EntityType == UintaDataType.TemplateData).CountAsync();
				// Records live in one table per record type, so their count is the sum of count(*)
				// over each record table also listed in SqlTables. For example, tables with 3 and
				// 4 rows give 7. A table missing from SqlTables adds nothing.
				case UintaDataType.Record:
					long count = 0;
					foreach (var record in RecordTables)
					{
						if (SqlTables?.ContainsKey(record.Key) ?? false)
						{
							count += await Connections.ExecuteScalarAsync<int>($"select count(*) from [{record.Key}]");;
						}
					}

					return count;
				case UintaDataType.Setting:
					return await Connections.EntityTable.Where(t => t.EntityType == UintaDataType.Setting).CountAsync();
				default:
					// Any data type not listed here throws.
					throw new ArgumentOutOfRangeException();
			}
		}

		#endregion

		#region Data Changed Events

		public event EventHandler<DataObjectChangedEventArgs>? DataInserted;

		public event EventHandler<DataObjectChangedEventArgs>? DataDeleted;

		public event EventHandler<DataObjectChangedEventArgs>? DataUpdated;

		#endregion

		#region Search Queries

		/// <summary>
		/// A SQLite error is logged with its code and message, then rethrown unchanged. Other
		/// exceptions pass through without logging.
		/// </summary>
		public async Task<IReadOnlyList<Record>> SearchRecords(RecordQuery queryData, CancellationToken? token = null)
		{
			try
			{
				return await GenericSqliteStorageQuery.SearchRecords(this, queryData, token);
			}
			catch (Microsoft.Datasync.Client.SQLiteStore.SQLiteException e)
			{
				Logger?.LogWarning($"SQLite ERROR: {e.SqliteErrorCode} {e.SqliteMessage}");
				throw;
			}
		}

		/// <summary>
		/// originRecord only supplies RecordId. With no recordTypes, RecordTypeFilters is an empty
		/// array.
		/// </summary>
		public Task<IReadOnlyList<Record>> SearchRecords(
			Record? originRecord, string? searchString = null, SortOption sortOption = SortOption.Name, bool descending = false,
			int? limit = null, CancellationToken? token = null, DateTimeOffset? startDate = null, DateTimeOffset? endDate = null,
			params RecordType[] recordTypes)
		{
			return SearchRecords(new RecordQuery
			{
				RecordId = originRecord?.Id,
				Limit = limit,
				RecordTypeFilters = recordTypes.Select(f => f.Id).ToArray(),
				SearchString = searchString,
				SortOption = sortOption,
				Descending = descending,
				StartDate = startDate,
				EndDate = endDate
			}, token);
		}

		#endregion

		#region SavedSettings

		/// <summary>
		/// A null value deletes the stored setting instead of saving one. Other values are stored
		/// under the current user's id.
		/// </summary>
		public async Task SaveSettingAsync<T>(string primaryKey, string? secondaryKey, T value, SettingType type = SettingType.Project)
		{
			if (value == null)
			{
				await DeleteSetting(primaryKey, secondaryKey, type);
				return;
			}

			var setting = new Setting(primaryKey, secondaryKey, value, CurrentUser?.Id, type);
			await InsertSetting(setting);
		}

		public async Task<Setting?> GetSetting(string primaryKey, string? secondaryKey, SettingType? type = default)
		{
			// The id uses the same four inputs as DeleteSetting, so a lookup finds only settings
			// saved for the same user and type.
			var id = SettingEntity.CreateId(primaryKey, secondaryKey, (int?)type, CurrentUser?.Id);
			return await LookupUintaEntity<Setting>(id);
		}

		public Task DeleteSetting(string primaryKey, string? secondaryKey = null, SettingType type = SettingType.Project)
		{
			var id = SettingEntity.CreateId(primaryKey, secondaryKey, (int)type, CurrentUser?.Id);
			return DeleteUintaEntityMetaData(UintaDataType.Setting, id);
		}

		/// <summary>
		/// A value that fails to convert is logged and skipped, and null values are dropped. The
		/// result can therefore hold fewer entries than are stored.
		/// </summary>
		public async Task<IEnumerable<(T Value, string? SecondaryKey)>> GetSettings<T>(string primaryKey)
		{
			var settings = await GetSettings(primaryKey);
			var ret = new List<(T Value, string? Key)>();
			foreach (var setting in settings)
			{
				T? value = default;
				try
				{
					value = setting.GetValue<T>();
				}
				catch (Exception ex)
				{
					Logger?.LogError(ex, $"Failed to read setting '{setting.SecondaryKey}' for key '{primaryKey}'; skipping.");
					continue;
				}

				if (value != null)
				{
					ret.Add((value, setting.SecondaryKey));
				}
			}

			return ret;
		}

		public async Task<IReadOnlyCollection<Setting>> GetSettings(string primaryKey)
		{
			// With no entity table or connection, this logs a warning and returns an empty
			// collection.
			if (!HasEntityTable || Connections == null)
			{
				Logger?.LogWarning("No entity table exists to look up setting: " + primaryKey);
				return Array.Empty<Setting>();
			}

			var entityTable = Connections.EntityTable;
			// The filter is a substring match on the stored JSON text, not a comparison of the key
			// field.
			var query = entityTable.Where(t => t.EntityType == UintaDataType.Setting && t.EntityJson.Contains(primaryKey));

			var settings = new List<Setting>();
			var list = await query.ToListAsync();
			foreach (var metadata in list)
			{
				if (metadata.EntityJson != null)
				{
					var setting = await GetConvertedUintaEntity<Setting>(UintaDataType.Setting, metadata.EntityJson);
					// Rows that fail to convert are logged and left out.
					if (setting == default)
					{
						Logger?.LogWarning("Failed to convert setting");
						continue;
					}

					settings.Add(setting);
				}
			}

			return settings;
		}

		public async Task<T?> GetSetting<T>(string key, string? secondaryKey = null, SettingType? type = default)
		{
			var setting = await GetSetting(key, secondaryKey, type);
			// A missing setting returns default(T).
			return setting is not null ? setting.GetValue<T>() : default;
		}

		#endregion

		#region ITemplate Impl

		public string? ActiveDatabaseName => StorageInfo?.Name;

		public string? ActiveDatabasePath => StorageInfo?.Filepath;

		/// <summary>
		/// The search uses the target record as its origin. Each candidate's link data is checked
		/// for this record's id, and a non-null TargetRecord is also required.
		/// </summary>
		public async Task<IReadOnlyList<Link>> GetLinksToRecord(Record record)
		{
			var records = await SearchRecords(record);

			var links = new List<Link>();
			foreach (var possibleSourceRecord in records)
			{
				var dataForRecord = await possibleSourceRecord.FetchRecordData();
				foreach (var link in dataForRecord.OfType<RecordData<LinkTraitData>>())
				{
					if (link.TraitData.TargetRecordIds.Contains(record.Id) && link.TraitData.TargetRecord != null)
					{
						links.Add(new Link(link.RecordTypeTrait, link.Record, record));

						// The break stops after the first matching link, so each source record
						// adds at most one Link.
						break;
					}
				}
			}

			return links;
		}

		public Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object>? parameters = null)
		{
			// The query runs against MasterTable with a copy of the parameters and no
			// cancellation.
			return ExecuteQuery(sql, parameters?.ToDictionary(k => k.Key, v => v.Value), MasterTable, default(CancellationToken));
		}

		#endregion

		public Task DeleteAttachment(string id)
		{
			return AttachmentSqlHelper.Delete(this, id);
		}

		public Task<Record?> GetTraitDataRecord(string traitDataId)
		{
			// The record id is derived from the trait data id, so no trait data row is read.
			var recordId = IdConventions.GetRecordIdFromTraitDataId(traitDataId);
			return LookupRecord(recordId);
		}

		public virtual async Task<bool> HasAttachment(string attachmentId)
		{
			// Returns false without querying when there is no attachment table or connection.
			if (!HasAttachmentTable || Connections == null)
			{
				return false;
			}

			var count = await Connections.ExecuteScalarAsync<long>("select count(*) from uinta_attachment where id = ?", attachmentId);
			return count > 0;
		}

		protected virtual Task<Attachment?> LookupAttachment(string id)
		{
			return AttachmentSqlHelper.Lookup(this, id);
		}

		/// <summary>
		/// The cache is checked first. Trait and RecordTypeTrait existence is worked out from the
		/// columns of the loaded record tables, not from stored rows.
		/// </summary>
		public async Task<bool> Exists(UintaDataType dataType, string id)
		{
			if (Cache.HasCachedId(dataType, id))
			{
				return true;
			}

			if (dataType == UintaDataType.RecordType && RecordTables.ContainsKey(id))
			{
				return true;
			}

			switch (dataType)
			{
				case UintaDataType.RecordType:
					return RecordTables.ContainsKey(id);
				case UintaDataType.Trait:
					return RecordTables.Any(r => r.Value.Columns.Any(t => t.Trait.Id == id));
				case UintaDataType.RecordTypeTrait:
					return RecordTables.Any(r => r.Value.Columns.Any(t => t.RecordTypeTrait.Id == id));
				case UintaDataType.TemplateData:
				case UintaDataType.Setting:
				{
					const string sql = "SELECT EXISTS (SELECT 1 FROM uinta__entity WHERE id = ?)";
					// Returns false without querying when there is no entity table.
					return HasEntityTable && await Connections!.ExecuteScalarAsync<bool>(sql, id);
				}
				case UintaDataType.Record:
					// An id without an underscore returns false without a lookup.
					if (!id.Contains("_"))
					{
						return false;
					}

					var record = await LookupRecord(id);
					return record != default;
				case UintaDataType.Undefined:
				case UintaDataType.MetaData:
				default:
					// Undefined, MetaData and unknown types throw.
					throw new NotImplementedException();
			}
		}

		public async Task DeleteLocalAttachments(Record record)
		{
			// Returns after a warning when SqlTables has no attachment table or is null.
			if (SqlTables?.ContainsKey("uinta_attachment") != true)
			{
				Logger?.LogWarning("No attachment table found");
				return;
			}

			await AttachmentSqlHelper.DeleteAttachmentsForRecordId(record.Id, this);
		}

		#region Dispose/Close

		public void Dispose()
		{
			CloseSync();
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Unlike CloseAsync, this does not wait for the connection to close. Close errors are only
		/// logged by the continuation, and Connections is set to null right away.
		/// </summary>
		private void CloseSync()
		{
			_recordTables.Clear();
			SqlTables = null;
			Cache.ResetAll();
			// Fire and forget close to avoid breaking existing interfaces
			Connections?.CloseAsync().ContinueWith(t =>
			{
				if (t.Exception != null)
				{
					Logger?.LogError(t.Exception, $"Connection failed to close");
				}
			});
			Connections = null;
		}
		#endregion

		#region Internal Methods
		/// <summary>
		/// With recurse, the order is depth-first, each child followed by its descendants. For
		/// example, if A has child B and B has child C, the result is [B, C], or [B] without
		/// recurse.
		/// </summary>
		private IReadOnlyCollection<RecordType> GetChildRecordTypesInternal(RecordType recordType, bool recurse = false)
		{
			var childRecordTypes = new List<RecordType>();

			foreach (var recordTableInfo in RecordTables.Values.Where(r => r.RecordType.GroupParentId == recordType.Id))
			{
				childRecordTypes.Add(recordTableInfo.RecordType);
				if (recurse)
				{
					var grandChildRecordTypes = GetChildRecordTypesInternal(recordTableInfo.RecordType, true);
					childRecordTypes.AddRange(grandChildRecordTypes);
				}
			}

			return childRecordTypes;
		}

		#endregion

		#region Open

		/// <summary>
		/// The state is cleared before the connection is closed and awaited, and Connections is set
		/// to null even when it was already null.
		/// </summary>
		public async Task CloseAsync()
		{
			_recordTables.Clear();
			SqlTables = null;
			Cache.ResetAll();
			if (Connections != null)
			{
				await Connections.CloseAsync();
			}

			Connections = null;
		}

		/// <summary>
		/// Passes false to Initialize, unlike Create, which passes true.
		/// </summary>
		public async Task Open(LocalStorageInfo info, IProjectUser currentUser)
		{
			await Initialize(info, currentUser, false);
		}

		#endregion

		#region Create

		public virtual async Task Create(LocalStorageInfo info, IProjectUser? currentUser)
		{
			// Only a non-empty existing file is refused. A missing or zero-length file is
			// initialized as new.
			if (File.Exists(info.Filepath))
			{
				var databaseSize = new FileInfo(info.Filepath);
				if (databaseSize.Length > 0)
				{
					throw new InvalidOperationException("Database already exists. Use open instead.");
				}
			}

			await Initialize(info, currentUser, true);
		}

		public RecordType GetTableAsRecordType(string name)
		{
			if (RecordTables == null)
			{
				throw new InvalidOperationException("No tables available");
			}

			// The name must be a RecordTables key. An unknown name throws KeyNotFoundException.
			if (RecordTables.TryGetValue(name, out TableInfo? record))
			{
				return record.RecordType;
			}

			throw new KeyNotFoundException("Failed to find table matching " + name);
		}
		#endregion
	}
}
