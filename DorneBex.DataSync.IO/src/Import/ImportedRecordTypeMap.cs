/*
 * Wraps one record type during import in editable form and tracks the links between it and its
 * traits. Creation of records and traits is delegated to ImportedDataMap. Each trait obtained
 * through GetOrCreateTrait or GetOrCreateGeoTrait is then linked by AddRecordTypeTrait, which
 * caches the link by trait id and, in mapped mode, reuses a stored link. GetRecordTypeTrait reads
 * only that cache, so it returns null for traits not yet linked this way.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorneBex.DataSync.IO.Import
{
	internal sealed class ImportedRecordTypeMap
	{
		public ImportedRecordTypeMap(RecordType recordType, ImportedDataMap importedDataMap)
		{
			// Stores the editable copy from ToEditableObject; a null record type throws before the
			// data map is checked.
			this.RecordType = recordType?.ToEditableObject() ?? throw new ArgumentNullException(nameof(recordType));
			this.ImportedData = importedDataMap ?? throw new ArgumentNullException(nameof(importedDataMap));
		}

		internal ImportedDataMap ImportedData { get; }

		internal IDataStorage Storage
		{
			get { return this.ImportedData.Storage; }
		}

		public MutableRecordType RecordType { get; }

		public bool MultiGeometryDetected { get; internal set; }

		/// <summary>
		/// Links created during this import, keyed by trait Id; GetRecordTypeTraits returns them in
		/// no defined order.
		/// </summary>
		private readonly Dictionary<string, RecordTypeTrait> _recordTypeTraits = new Dictionary<string, RecordTypeTrait>();

		public IEnumerable<RecordTypeTrait> GetRecordTypeTraits()
		{
			return _recordTypeTraits.Values;
		}

		public async Task<RecordTypeTrait> GetExistingRecordTypeTrait(Trait trait)
		{
			// Falls back to ReservedName when Id is empty, so a type or trait without an id can
			// still be looked up; the result is not cached.
			var recordTypeKey = string.IsNullOrEmpty(this.RecordType.Id) ? this.RecordType.ReservedName : this.RecordType.Id;
			var traitKey = string.IsNullOrEmpty(trait.Id) ? trait.ReservedName : trait.Id;
			var query = new RecordTraitQuery(traitKey, recordTypeKey);
			var existing = await this.Storage.GetRecordTypeTraits(query).ConfigureAwait(false);
			return existing.FirstOrDefault();
		}

		internal async Task<RecordTypeTrait> AddRecordTypeTrait(Trait trait, string id = null)
		{
			// Unlike GetExistingRecordTypeTrait, this keys by Id with no ReservedName fallback.
			var recordTypeKey = this.RecordType.Id;
			var traitKey = trait.Id;
			if (!_recordTypeTraits.TryGetValue(traitKey, out var traitItem))
			{
				if (this.ImportedData.ImportMode is ImportMode.Mapped)
				{
					var query = new RecordTraitQuery(traitKey, recordTypeKey);
					traitItem = (await this.Storage.GetRecordTypeTraits(query).ConfigureAwait(false)).FirstOrDefault();
				}
				// A new link uses the original type if there is one, otherwise an immutable
				// snapshot of the edited type. id applies only when a link is created here, so
				// later calls for a cached trait ignore it.
				traitItem ??= new RecordTypeTrait(this.RecordType.Original ?? this.RecordType.ToImmutableObject(), trait, id: id);
				_recordTypeTraits.Add(traitKey, traitItem);
			}
			return traitItem;
		}

		public RecordTypeTrait GetRecordTypeTrait(Trait trait)
		{
			return _recordTypeTraits.TryGetValue(trait.Id, out var traitItem) ? traitItem : null;
		}

		public async Task<MutableRecord> GetOrCreateRecord(ImportableRecordDescriptor descriptor)
		{
			return await this.ImportedData.GetOrCreateRecord(descriptor).ConfigureAwait(false);
		}

		public async Task<Trait> GetOrCreateGeoTrait(ImportableField field, GeoSpatialValueTypes geoType)
		{
			var trait = await this.ImportedData.GetOrCreateGeoTrait(field, geoType).ConfigureAwait(false);
			await this.AddRecordTypeTrait(trait).ConfigureAwait(false);
			return trait;
		}

		public async Task<Trait> GetOrCreateTrait(ImportableField field)
		{
			var trait = await this.ImportedData.GetOrCreateTrait(field).ConfigureAwait(false);
			await this.AddRecordTypeTrait(trait).ConfigureAwait(false);
			return trait;
		}

		public MutableRecordType SetMetadata(IReadOnlyDictionary<string, object> metadata)
		{
			if (metadata is null)
			{
				return this.RecordType;
			}

			var json = JsonConvert.SerializeObject(metadata, JsonSerializeHelper.MetaDataSerializerSettings);
			var parsedMetaData = JsonConvert.DeserializeObject<RecordTypeMetaData>(json);
			// RecordTypeMetaData compares by value, so a parse equal to a fresh default instance,
			// one where no known member was set, counts as empty.
			if (parsedMetaData is not null && parsedMetaData != new RecordTypeMetaData())
			{
				RecordType.MetaData = parsedMetaData;
			}
			else if (metadata.Count > 0)
			{
				// Keeps any existing metadata and stores the raw dictionary as custom metadata, so
				// an empty dictionary changes nothing.
				RecordType.MetaData = (RecordType.MetaData ?? new RecordTypeMetaData()) with { CustomMetaData = metadata };
			}

			return RecordType;
		}

		public void UpdateTrait(Trait trait)
		{
			this.ImportedData.UpdateTrait(trait);
		}
	}
}
