/*
 * Collects the record types, traits, records and template data found during an import, and turns
 * them into one bulk batch for an importer. Callers resolve record types through GetMap or
 * GetRecordType, traits through GetOrCreateTrait, GetOrCreateGeoTrait or GetExistingTrait, and
 * records through GetOrCreateRecord or GetExistingRecord. Results are cached in dictionaries so
 * that repeated columns or rows reuse the same objects. In Mapped mode, lookups fall back to
 * storage by id and then by reserved name; in the other mode, new record types are built. Import
 * builds the batch, hands it to the importer, runs queued post-import actions, remembers record
 * ids by name, and then clears only the per-batch record caches.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// The optional parent becomes the group parent of record types that are resolved without an
/// explicit parent record type id.
/// </summary>
internal sealed class ImportedDataMap(IDataStorage dataStorage, ImportMode importMode, ImportOperationBehavior importBehavior, ILogger logger, RecordType? parent = null)
{
	private readonly ILogger _logger = logger ?? throw new ArgumentNullException(nameof(logger));
	private readonly RecordType? _parent = parent;
	/// <summary>
	/// Keyed by the lowercased reserved name (or the field name), the data type and the value type.
	/// One trait can sit under several keys, which is why UpdateTrait replaces every entry that has
	/// a matching id.
	/// </summary>
	private readonly Dictionary<TraitKey, Trait> _columnToTrait = [];
	/// <summary>
	/// Records keyed by descriptor id, or by lookup name for records pulled from storage; cleared
	/// after each Import.
	/// </summary>
	private readonly Dictionary<string, MutableRecord> _featureToRecord = [];
	/// <summary>
	/// Holds the first record seen for each non-empty descriptor name, because TryAdd keeps the
	/// earliest one.
	/// </summary>
	private readonly Dictionary<string, MutableRecord> _nameToRecord = [];
	/// <summary>
	/// Survives Import calls, so later batches can resolve a name to a record id that was already
	/// written.
	/// </summary>
	private readonly Dictionary<string, string> _flushedRecordIdsByImportName = [];
	/// <summary>
	/// Keyed by the id the caller passed in, not by the record type's own Id.
	/// </summary>
	private readonly Dictionary<string, ImportedRecordTypeMap> _recordTypeMaps = [];
	/// <summary>
	/// Keyed by the field's ReservedName.
	/// </summary>
	private readonly Dictionary<string, Trait> _geoTraits = [];
	private readonly Dictionary<string, TemplateData> _templateData = [];
	/// <summary>
	/// Run once after the next database write, then discarded.
	/// </summary>
	private readonly List<Func<IDataStorage, Task>> _postImportFunctions = [];

	internal IDataStorage Storage { get; } = dataStorage ?? throw new ArgumentNullException(nameof(dataStorage));
	public ImportMode ImportMode { get; } = importMode;
	public ImportOperationBehavior ImportBehavior { get; } = importBehavior;
	public bool MultiGeometryDetected => _recordTypeMaps.Values.Any(static m => m.MultiGeometryDetected);

	/// <summary>
	/// When a parent id is given, the parent map is resolved first, with the class-level parent as
	/// its own parent, and its record type becomes the parent of the requested type. An already
	/// cached child map is returned unchanged, so a parent passed on a later call is ignored.
	/// </summary>
	public async Task<ImportedRecordTypeMap> GetMap(string recordTypeId, string? parentRecordTypeId = null)
	{
		if (!string.IsNullOrEmpty(parentRecordTypeId))
		{
			var parentMap = await GetOrCreateMap(parentRecordTypeId, _parent);
			var parentRecordType = parentMap.RecordType.ToImmutableObject();
			return await GetOrCreateMap(recordTypeId, parentRecordType);
		}

		return await GetOrCreateMap(recordTypeId, _parent).ConfigureAwait(false);
	}

	/// <summary>
	/// Returns false both for a null id and for an id that has no map yet; it never creates a map.
	/// </summary>
	public bool TryGetMap(string? recordTypeId, out ImportedRecordTypeMap? value)
	{
		if (recordTypeId == null)
		{
			value = null;
			return false;
		}
		_ = _recordTypeMaps.TryGetValue(recordTypeId, out value);
		return value != null;
	}

	/// <summary>
	/// Builds a record type only on a cache miss and registers it under recordTypeId, so later
	/// calls with the same id return the same map.
	/// </summary>
	private async Task<ImportedRecordTypeMap> GetOrCreateMap(string recordTypeId, RecordType? parentRecordType)
	{
		if (!_recordTypeMaps.TryGetValue(recordTypeId, out var map))
		{
			var recordType = await CreateOrFindRecordType(recordTypeId, parentRecordType);
			map = CreateRecordTypeMap(recordTypeId, recordType);
		}
		return map;
	}

	private ImportedRecordTypeMap CreateRecordTypeMap(string recordTypeId, RecordType recordType)
	{
		var map = new ImportedRecordTypeMap(recordType, this);
		_recordTypeMaps.Add(recordTypeId, map);
		return map;
	}

	/// <summary>
	/// In Mapped mode, looks first at cached maps whose record type Name equals the id, then at
	/// storage by id, then by reserved name, and throws if none match. In the other mode, it always
	/// builds a new record type with a random color and with the id as its reserved name.
	/// </summary>
	private async Task<RecordType> CreateOrFindRecordType(string recordTypeId, RecordType? parentRecordType)
	{
		RecordType recordType;
		if (ImportMode == ImportMode.Mapped)
		{
			var cachedRecordType = _recordTypeMaps.Values.FirstOrDefault(m => m.RecordType.Name == recordTypeId)?.RecordType.ToImmutableObject();
			if (cachedRecordType == null)
			{
				var recordTypeTask = await Storage.LookupAsync<RecordType>(recordTypeId).ConfigureAwait(false)
					?? await Storage.LookupReservedAsync<RecordType>(recordTypeId).ConfigureAwait(false);
				cachedRecordType = recordTypeTask;
				Storage.Logger.LogWarning("Failed to find cached mapped record type " + recordTypeId + " " + cachedRecordType?.Name);
				if (cachedRecordType == null)
				{
					throw new InvalidOperationException("Failed to find mapped record type");
				}
			}
			recordType = cachedRecordType;
		}
		else
		{
			recordType = new RecordType(recordTypeId, 0, SelectableColors.GetRandomColor(false).HexColor)
			{
				GroupParent = parentRecordType
			};
			recordType = recordType with { ReservedName = recordTypeId };
			Storage.Logger.LogDebug("Creating record type to represent id: " + recordTypeId + " with new ID " + recordType.Id);
		}

		if (parentRecordType != null)
		{
			// A parent is attached only to a record type that is not yet active. An active type
			// keeps the group parent it already has.
			if (!recordType.IsActive)
			{
				recordType = recordType with { GroupParent = parentRecordType };
			}
			else
			{
				// We already have this record type created, modifying it would cause issues with
				// existing child record type/traits, so just leave it alone
				Storage.Logger.LogWarning("Cannot add parent record type to existing record type on import");
			}
		}

		return recordType;
	}

	/// <summary>
	/// Searches in this order: cached records by id, cached records by name, ids flushed by earlier
	/// batches, storage by name, storage by id, and storage by reserved name. A stored record is
	/// cached under the name, so the next batch sends it only if it is changed. Returns null, and
	/// caches nothing, when every lookup misses.
	/// </summary>
	internal async Task<MutableRecord?> GetExistingRecord(string name)
	{
		if (!_featureToRecord.TryGetValue(name, out var record) && !_nameToRecord.TryGetValue(name, out record))
		{
			Storage.Logger.LogInformation("Relationship import requires search for record: " + name);
			Record? dbRecord = await LookupFlushedRecord(name).ConfigureAwait(false)
				?? await Storage.LookupRecordByName(name)
				?? await Storage.LookupAsync<Record>(name).ConfigureAwait(false)
				?? await Storage.LookupReservedAsync<Record>(name).ConfigureAwait(false);
			if (dbRecord == null)
			{
				return null;
			}
			record = await dbRecord.ToEditableObject();
			_featureToRecord[name] = record;
			return record;
		}

		return record;
	}

	/// <summary>
	/// Resolves to null without touching storage when no earlier batch flushed this name.
	/// </summary>
	private Task<Record?> LookupFlushedRecord(string name)
	{
		return _flushedRecordIdsByImportName.TryGetValue(name, out var recordId)
			? Storage.LookupAsync<Record>(recordId)
			: Task.FromResult<Record?>(null);
	}

	/// <summary>
	/// Checks only this batch's cache by descriptor id; storage is never consulted.
	/// </summary>
	public bool TryGetRecord(ImportableRecordDescriptor descriptor, out MutableRecord? record)
	{
		return _featureToRecord.TryGetValue(descriptor.Id, out record);
	}

	/// <summary>
	/// A new record is cached by descriptor id and indexed by name only when its name is non-empty.
	/// For example, a record first created with an empty name and later seen with the name "Pump A"
	/// gets that name, but it is not added to the name index.
	/// </summary>
	public async Task<MutableRecord> GetOrCreateRecord(ImportableRecordDescriptor descriptor)
	{
		if (!_featureToRecord.TryGetValue(descriptor.Id, out var record))
		{
			var recordType = await GetRecordType(descriptor.Source);
			record = new MutableRecord(descriptor.Name, recordType)
			{
				ReservedName = descriptor.Id,
			};
			_featureToRecord[descriptor.Id] = record;
			if (!string.IsNullOrEmpty(descriptor.Name))
			{
				_ = _nameToRecord.TryAdd(descriptor.Name, record);
			}
		}
		if (string.IsNullOrEmpty(record.Name))
		{
			record.Name = descriptor.Name;
		}
		return record;
	}

	/// <summary>
	/// Finds a map by descriptor Id first and then by descriptor Name. Otherwise it creates a
	/// parentless record type and registers it under the Id. The descriptor's Name and Id are
	/// applied only when the type is not yet active.
	/// </summary>
	public async Task<RecordType> GetRecordType(ImportableSourceDescriptor descriptor)
	{
		if (_recordTypeMaps.TryGetValue(descriptor.Id, out var recordTypeMap))
		{
			return recordTypeMap.RecordType.ToImmutableObject();
		}
		if (_recordTypeMaps.TryGetValue(descriptor.Name, out var recordTypeMapByName))
		{
			return recordTypeMapByName.RecordType.ToImmutableObject();
		}

		Storage.Logger.LogWarning($"Imported record type {descriptor.Name} ({descriptor.Id}) did not exist previously");
		var type = await CreateOrFindRecordType(descriptor.Id, null);
		if (!type.IsActive)
		{
			type = type with { Name = descriptor.Name };
			type = type with { ReservedName = descriptor.Id };
		}
		var createdRecordTypeMap = CreateRecordTypeMap(descriptor.Id, type);
		return createdRecordTypeMap.RecordType.ToImmutableObject();
	}

	/// <summary>
	/// A trait already bound to the field and present in the storage cache wins. Otherwise the
	/// trait is cached per ReservedName, which must be non-null here, and the value is taken from
	/// storage in Mapped mode or from the field itself. Every path except the first binds the trait
	/// to the field.
	/// </summary>
	public async Task<Trait> GetOrCreateGeoTrait(ImportableField field, GeoSpatialValueTypes geoType)
	{
		if (IsTraitAlreadyConfigured(field, out var trait))
		{
			return trait;
		}
		if (!_geoTraits.TryGetValue(field.ReservedName!, out trait!))
		{
			if (ImportMode == ImportMode.Mapped)
			{
				trait = await Storage.LookupAsync<Trait>(field.ReservedName!).ConfigureAwait(false)
					?? await Storage.LookupReservedAsync<Trait>(field.ReservedName!).ConfigureAwait(false);
			}

			trait ??= field.AsTrait();
			_geoTraits.Add(field.ReservedName!, trait);
		}

		field.SetTrait(trait);
		return trait;
	}

	/// <summary>
	/// Returns null when the field has no ReservedName, when nothing is found, or when the found
	/// trait's data type differs. Only a successful match is cached. Outside Mapped mode, only
	/// cached traits can be returned.
	/// </summary>
	public async Task<Trait?> GetExistingTrait(ImportableField field)
	{
		if (field.ReservedName == null)
		{
			return null;
		}

		var key = new TraitKey(field.ReservedName.ToLowerInvariant(), field.DataType, field.DataValueType);
		if (_columnToTrait.TryGetValue(key, out var trait))
		{
			return trait;
		}

		// This suffixed form matches the name GetOrCreateTrait gives a trait whose stored namesake
		// has a different type.
		var reservedNameWithType = $"{field.ReservedName}_{field.DataType}";

		if (ImportMode == ImportMode.Mapped)
		{
			trait = field.AsTrait().IsActive
				? field.AsTrait()
				: await Storage.LookupAsync<Trait>(field.ReservedName!).ConfigureAwait(false)
					?? await Storage.LookupReservedAsync<Trait>(field.ReservedName!).ConfigureAwait(false)
					?? await Storage.LookupReservedAsync<Trait>(reservedNameWithType);
		}

		if (trait == null || trait.DataType != field.DataType)
		{
			return null;
		}
		_columnToTrait[key] = trait;
		return trait;
	}

	/// <summary>
	/// Resolves a trait in this order: a trait already configured on the field; a cached key match
	/// with the same value type, name and metadata; any cached trait with the same id; a storage
	/// lookup in Mapped mode; and finally a newly built trait. The result is cached under the key
	/// and, except on the id-match path, bound to the field.
	/// </summary>
	public async Task<Trait> GetOrCreateTrait(ImportableField field)
	{
		if (IsTraitAlreadyConfigured(field, out var existingTrait))
		{
			return existingTrait;
		}

		// Lookup based on reserved name first
		var key = new TraitKey((field.ReservedName?.ToLowerInvariant() ?? field.Name?.ToLowerInvariant())!, field.DataType, field.DataValueType);
		if (_columnToTrait.TryGetValue(key, out var trait))
		{
			// A key hit whose name or metadata differs is not reused; the later steps then
			// overwrite this key.
			if ((trait.ValueType == field.DataValueType || field.DataValueType == null) && trait.Name == field.AsTrait().Name && trait.MetaData == field.AsTrait().MetaData)
			{
				field.SetTrait(trait);
				return trait;
			}
		}

		// Next try to match by trait id
		var traitWithSameId = _columnToTrait.Values.FirstOrDefault(t => t.Id == field.AsTrait().Id);
		if (traitWithSameId != null)
		{
			// Found existing trait, make sure we're updating that one
			_columnToTrait[key] = traitWithSameId;
			return traitWithSameId;
		}

		// Lookup against names in storage
		if (ImportMode == ImportMode.Mapped && field.ReservedName != null)
		{
			var secondKey = $"{field.ReservedName}_{field.DataType}";
			var storedTrait = await Storage.LookupAsync<Trait>(field.ReservedName!).ConfigureAwait(false)
				?? await Storage.LookupReservedAsync<Trait>(field.ReservedName!).ConfigureAwait(false)
				?? await Storage.LookupReservedAsync<Trait>(secondKey);
			trait = storedTrait;
		}

		// Didn't find by reserved name/shared name, fallback to using the column header name
		var name = field.ReservedName ?? field.Name;
		// A stored trait of a different type is not reused; the new trait's name gets a suffix
		// instead. For example, a field named Depth whose stored namesake has another data type
		// becomes Depth, an underscore and the field's data type.
		if (trait != null)
		{
			if (trait.DataType == field.DataType && (trait.ValueType == field.DataValueType || field.DataValueType == null))
			{
				// Validated trait data, just return that
				_columnToTrait[key] = trait;
				field.SetTrait(trait);
				return trait;
			}
			else
			{
				// The existing trait has a different type, so use a distinct name
				name += "_" + field.DataType;
			}
		}

		// For relationship fields, the related record type comes from the field or, failing that,
		// from GetMap on the related form name, which may create that record type. New
		// relationship traits are limited to existing records.
		var relationshipField = field as ImportableRelationshipField;

		if (relationshipField != null)
		{
			// Guess at related record type in relationship fields, mostly as a fallback you should explicitly set the related record type in the export information
			string? relatedRecordTypeId = relationshipField.RelatedRecordTypeId;
			relatedRecordTypeId ??= (await GetMap(relationshipField.RelatedFormName).ConfigureAwait(false)).RecordType.Id;

			trait = relationshipField.AsTrait();
			if (!trait.IsActive)
			{
				trait = trait with
				{
					ReservedName = trait.ReservedName ?? name,
					RelatedRecordTypeId = relatedRecordTypeId,
					MetaData = new()
					{
						RelationshipMetaData = new RelationshipMetaData()
						{
							ExistingRecordsOnly = true,
						},
					},
				};
			}
		}
		else
		{
			if (field.AsTrait().IsActive)
			{
				trait = field.AsTrait();
			}
			else
			{
				trait = field.AsTrait() with
				{
					ReservedName = name,
					ValueType = field.AsTrait().ValueType ?? ImportableField.GetValueType(field),
					MetaData = field.MetaData,
				};
				// If the with-expression changed nothing, the field's own instance is kept.
				if (field.AsTrait() == trait)
				{
					trait = field.AsTrait();
				}
			}
		}

		_columnToTrait[key] = trait;
		// Each select list item becomes template data keyed by its id, so that it is sent with the
		// next batch.
		if (field.MetaData?.SelectListItems != null)
		{
			foreach (var item in field.MetaData.SelectListItems)
			{
				var template = new SelectListData(item, trait);
				_templateData[template.Data.Id] = template.Data;
			}
		}
		field.SetTrait(trait);
		return trait;
	}

	/// <summary>
	/// True only when the field already has a trait set, that trait is active, and it is found in
	/// the storage cache; otherwise the out value is null.
	/// </summary>
	private bool IsTraitAlreadyConfigured(ImportableField field, out Trait existingTrait)
	{
		if (field.IsTraitSet)
		{
			var trait = field.AsTrait();
			trait = trait.IsActive ? Storage.TryGetFromCache<Trait>(trait.Id) : null;
			if (trait != null)
			{
				existingTrait = trait;
				return true;
			}
		}
		existingTrait = null!;
		return false;
	}

	public void AddTemplateData(TemplateData templateData)
	{
		_templateData[templateData.Id] = templateData;
	}

	/// <summary>
	/// Post-import actions run after the database write, so they see the stored data, and they are
	/// cleared so that they run once. In Mapped mode, record ids are remembered by name before the
	/// record caches are cleared. Record type and trait caches stay across batches.
	/// </summary>
	public async Task Import(IDataObjectImporter objectImporter)
	{
		var importableData = await GetImportableData();

		await objectImporter.ImportToDatabase(importableData).ConfigureAwait(false);

		foreach (var function in _postImportFunctions)
		{
			await function(objectImporter.Storage);
		}
		_postImportFunctions.Clear();

		// We want to keep track of the record from the previous import if one was mapped
		// that was created. The point being if another record defines the same name
		// part of the fixture for that second record can reference the id from the earlier part.
		if (ImportMode == ImportMode.Mapped)
		{
			foreach (var (name, record) in _nameToRecord)
			{
				_flushedRecordIdsByImportName[name] = record.Id;
			}
		}

		_featureToRecord.Clear();
		_nameToRecord.Clear();
	}

	public void AddPostImportAction(Func<IDataStorage, Task> importAction)
	{
		_postImportFunctions.Add(importAction);
	}

	/// <summary>
	/// Collects the batch. Record types are included only when they are new or changed. Traits and
	/// record type traits are included only when not yet active, and ones whose references cannot
	/// be met go into MissingForeignKeys. Template data is included only when not active. Records
	/// are included when they are new or changed, and each is renamed first.
	/// </summary>
	public async Task<BulkDataObjectImport> GetImportableData()
	{
		var recordTypeIds = new HashSet<string>();
		var traitIds = new HashSet<string>();

		var missingForeignKeys = new List<UintaObject>();
		// The ToList below runs this lambda right away, so recordTypeIds is complete before traits
		// are filtered against it.
		var allForms = _recordTypeMaps.Values.Select(f =>
		{
			recordTypeIds.Add(f.RecordType.Id);
			if (f.RecordType.Original?.IsActive == true && !f.RecordType.GetHasChanges())
			{
				return null;
			}
			return f.RecordType.ToImmutableObject();
		})
		.Where(t => t != null).ToList()!;

		var allTraits = _columnToTrait.Values.Concat(_geoTraits.Values)
			.Distinct()
			.Where(t =>
			{
				if (t.RelatedRecordTypeId != null && !recordTypeIds.Contains(t.RelatedRecordTypeId))
				{
					if (t.RelatedRecordType?.IsActive != true)
					{
						// Unable to have a relationship trait for a new record type that hasn't been imported
						Storage.Logger.LogWarning($"Related Record Type id {t.RelatedRecordTypeId} is missing for Trait {t.Name}({t.Id})");
						missingForeignKeys.Add(t);
						return false;
					}
				}
				// Ids of active traits are recorded too, so record type traits that point at them
				// pass the check below.
				traitIds.Add(t.Id);
				return !t.IsActive;
			}).ToList();

		var allRecordTypeTraits = _recordTypeMaps.Values.Select(f =>
		{
			return f.GetRecordTypeTraits().Where(t =>
			{
				// A record type trait is dropped when its trait, its record type or its related
				// record type is neither in this batch nor already active.
				if (!traitIds.Contains(t.TraitId) && !t.Trait.IsActive)
				{
					Storage.Logger.LogWarning($"Record type trait {t.GetTraitName()} ({t.Id}) missing associated trait ID " + t.TraitId);
					missingForeignKeys.Add(t);
					return false;
				}

				if (!recordTypeIds.Contains(t.RecordTypeId) && !t.RecordType.IsActive)
				{
					Storage.Logger.LogWarning($"Record Type id {t.RecordTypeId} is missing for Record type Trait {t.GetTraitName()}({t.Id})");
					missingForeignKeys.Add(t);
					return false;
				}

				if (t.RelatedRecordTypeId != null && !recordTypeIds.Contains(t.RelatedRecordTypeId) && t.Trait.RelatedRecordType?.IsActive != true)
				{
					Storage.Logger.LogWarning($"Related Record Type id {t.RelatedRecordTypeId} is missing for Record type Trait {t.GetTraitName()}({t.Id})");
					missingForeignKeys.Add(t);
					return false;
				}

				return !t.IsActive;
			}).ToList();
		}).ToList()!;

		var templateData = _templateData.Values.Where(t => !t.IsActive).ToList()!;

		var records = new List<MutableRecord>();
		foreach (var record in _featureToRecord.Values)
		{
			if (record.Original?.IsActive != true || record.GetHasChanges())
			{
				await UpdateName(record);
				records.Add(record);
			}
		}

		var importableData = new BulkDataObjectImport(allForms, allTraits, allRecordTypeTraits, records, templateData)
		{
			MissingForeignKeys = missingForeignKeys,
		};

		return importableData;
	}

	/// <summary>
	/// Applies only in Mapped mode. The name is computed from the record's trait data. It replaces
	/// the current name unless it equals the type's default name while the record already has a
	/// name. Failures are logged rather than thrown, so one bad record does not stop the batch.
	/// </summary>
	private async Task UpdateName(MutableRecord record)
	{
		// Dynamic naming only supported in Mapped mode, in new file mode the generator handles this
		if (ImportMode == ImportMode.Mapped)
		{
			try
			{
				var recordData = new List<(RecordTypeTrait trait, TraitDataBase data)>();
				foreach (var item in await record.FetchTraitData(false))
				{
					recordData.Add((item.Key, item.Value));
				}
				var name = RecordTypeExtensions.ComputeRecordName(recordData, record.RecordType!.Name, _logger);
				if (!string.IsNullOrWhiteSpace(name))
				{
					if (RecordTypeExtensions.GetDefaultRecordName(record.RecordType.Name) != name || string.IsNullOrEmpty(record.Name))
					{
						record.Name = name;
					}
				}
			}
			catch (Exception ex)
			{
				Storage.Logger.LogWarning(ex, "Failed to determine mapped import record type name for " + record.Name);
			}
		}
	}

	/// <summary>
	/// Value equality lets fields with the same reserved name, data type and value type share one
	/// cache entry.
	/// </summary>
	private record TraitKey(string ReservedName, DataType DataType, int? ValueType);

	public void UpdateTrait(Trait trait)
	{
		// Every entry already cached for this trait id is replaced; only an uncached trait is
		// added under a key built from its id.
		var keys = _columnToTrait.Where(p => p.Value.Id == trait.Id).Select(p => p.Key).ToList();
		if (keys.Count == 0)
		{
			keys.Add(new TraitKey(trait.Id.ToLowerInvariant(), trait.DataType, trait.ValueType));
		}
		foreach (var key in keys)
		{
			_columnToTrait[key] = trait;
		}
		// A geo trait is replaced only if it is already cached under its reserved name, or under
		// its id when it has no reserved name.
		if (_geoTraits.ContainsKey(trait.ReservedName ?? trait.Id))
		{
			_geoTraits[trait.ReservedName ?? trait.Id] = trait;
		}
	}
}
