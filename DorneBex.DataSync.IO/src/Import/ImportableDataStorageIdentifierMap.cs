using System;
using System.Collections.Generic;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Helpers;

namespace DorneBex.DataSync.IO.Import
{
	/// <summary>
	/// Provides a mapped-cache for mapping import IDs to DataSync-compliant IDs.<para />
	/// 
	/// Becase a Delta import may reference other artifacts that were not included in this import, the class also provides
	/// some mapped-caching for the following import entites, as to ensure that their DataSync-compliant IDs can be resolved...
	/// 
	/// <list type="bullet">
	/// <item><see cref="GetImportableField"/> Get a mappable importable field</item>
	/// <item><see cref="GetOrCreateDescriptor"/> Get a mappable importable source descriptor</item>
	/// </list>
	/// </summary>
	public class ImportableDataStorageIdentifierMap
	{
		#region Properties

		private readonly Dictionary<string, string> _idMap = new Dictionary<string, string>();
		private readonly Dictionary<string, ImportableField> _importableFields = new Dictionary<string, ImportableField>();
		private readonly Dictionary<string, ImportableSourceDescriptor> _importableSources = new Dictionary<string, ImportableSourceDescriptor>();

		#endregion

		#region Methods

		/// <summary>
		/// Looks up the mapped ID (eg; to DataSync-compliant ID) from a provided <paramref name="sourceId"/><para />
		/// 
		/// When <paramref name="ensureUnique"/> is <c>false</c>, it returns the same ID as <paramref name="sourceId"/> if there
		/// is no mapping, and attempts to ensure it is shortened to meet the 32 character limitation of DataSync IDs.<para />
		/// 
		/// When <paramref name="ensureUnique"/> is <c>true</c>, it should be assumed that this method will never return the same 
		/// ID as <paramref name="sourceId"/> when the <paramref name="sourceId"/> is not in the id map, and a new unique DataSync
		/// compliant ID will be created instead.
		/// </summary>
		/// <param name="sourceId">ID to be resolved, typically on import from another system</param>
		/// <param name="ensureUnique">When <c>true</c>, will prevent returning an ID that matches <paramref name="sourceId"/>, even if this ID is not in the ID mapping</param>
		public string GetDataSyncCompliantId(string sourceId, bool ensureUnique)
		{
			#region Lookup or create ID

			// lookup the schema versioned trait ID
			if(this._idMap.TryGetValue(sourceId, out string resolved))
			{
				// return a copy that is mapped to another value, or not ensureing unique
				if(!ensureUnique || sourceId != resolved)
				{
					// A mapped value equal to the source ID is not returned when uniqueness is
					// required, so a new normalized ID is made and re-mapped below.
					return resolved;
				}
			}

			// > return a copy that is normalized as a valid ID without truncations
			resolved = ensureUnique
					? JsonSerializeHelper.NormalizeId(sourceId, true, false) ?? UintaId.New() 
					: JsonSerializeHelper.ValidIdRegex.IsMatch(sourceId) ? sourceId : JsonSerializeHelper.NormalizeId(sourceId, false, true);

			#endregion

			#region Prevent ids from exceeding 32 chars and map the normalized ID to the source ID

			// fall back to a new unique ID when the source ID could not be normalized
			if(resolved == null)
			{
				// Used when the source ID could not be normalized, so the caller still gets a
				// usable ID.
				resolved = UintaId.New();
			}
			// truncate ID to 32 chars (first char plus the last 31), since IDs are limited to this length
			else if(resolved.Length > 32)
			{
				// Keeps the first character and the last 31, e.g. a 40-character ID keeps index 0
				// plus indexes 9 to 39, giving 32 characters.
				var first = resolved[0];
				resolved = first + resolved[(resolved.Length - 31)..];
			}

			// map the ID when uniqueness is required, or when the ID changed to meet platform constraints
			if(ensureUnique || sourceId != resolved)
			{
				// Same source ID mapped again to a different value throws, so repeat calls for one
				// source ID must produce the same result or hit the early return above.
				this.MapId(sourceId, resolved);
			}

			return resolved;

			#endregion
		}

		/// <summary>
		/// Called to cached a value with a key that could be returned by <see cref="TryGetMappedId"/><para />
		///
		/// Throws an exeption if the <paramref name="originalId"/> is already mapped to a different value.
		/// </summary>
		/// <exception cref="ArgumentException"></exception>
		public void MapId(string originalId, string newId)
		{
			// prevent mappying an id to something else when its already been mapped
			if(this._idMap.TryGetValue(originalId, out var mappedId) && mappedId != newId)
			{
				// An existing mapping is never overwritten with a different value; mapping the
				// same pair twice is allowed.
				throw new ArgumentException($"{originalId} has already been mapped to {mappedId} and cannot be mapped to {newId}");
			}

			// add cached mapping, so we only have one trait object per ID
			this._idMap[originalId] = newId;
		}

		/// <summary>
		/// Try to get back a cached value that was mapped by calling <see cref="MapId"/>, which should be returned as
		/// the right mapped ID that is DataSync Compliant for its entity type.
		/// </summary>
		/// <returns><c>true</c> if cached mapping was found for <paramref name="originalId"/></returns>
		public bool TryGetMappedId(string originalId, out string newId) => this._idMap.TryGetValue(originalId, out newId);

		/// <summary>
		/// Lookup or create a new mappable <see cref="ImportableField"/> for a provided <paramref name="trait"/>
		/// </summary>
		/// <exception cref="ArgumentException"></exception>
		public ImportableField GetImportableField(RecordTypeTrait trait)
		{
			// make DataSync schema versioned identifier as it exists in data structures on the server (lookup cache)
			var schemaVersionedTraitId = this.GetDataSyncCompliantId(trait.TraitId, ensureUnique: true);

			// if imported importable field has a cached reference, use it so mappable changes can be made
			if(this._importableFields.TryGetValue(schemaVersionedTraitId, out var existing))
			{
				// Cached by the mapped ID, so every lookup for the same trait ID returns one
				// shared field and changes to it are seen by all callers.
				return existing;
			}

			// create copy of the existing trait (since it may be referenced in existing forms)
			var copy = trait.Trait.Copy(schemaVersionedTraitId);

			// Name, type and description come from the original trait, while the reserved name is
			// the mapped ID.
			var importableField = new ImportableField(trait.Trait.Name, schemaVersionedTraitId, trait.Trait.DataType, trait.Trait.ValueType, trait.Trait.Description);
			// SetTrait checks the copy's data type and value type against the field just built
			// from the same trait.
			importableField.SetTrait(copy);
			this._importableFields[schemaVersionedTraitId] = importableField;

			return importableField;
		}

		/// <summary>
		/// Lookup or create a new mappable <see cref="ImportableSourceDescriptor"/> for <paramref name="recordType"/>
		/// </summary>
		public ImportableSourceDescriptor GetOrCreateDescriptor(RecordType recordType, string sourceName)
		{
			// Cached by the source record type ID, not the mapped ID, so later calls return the
			// first descriptor and ignore their sourceName.
			if(this._importableSources.TryGetValue(recordType.Id, out var existing))
			{
				return existing;
			}

			// Not forced unique, so a record type ID that is already valid and at most 32
			// characters is kept as is.
			var descriptor = new ImportableSourceDescriptor(this.GetDataSyncCompliantId(recordType.Id, ensureUnique: false), sourceName, recordType.Description);

			this._importableSources[recordType.Id] = descriptor;
			return descriptor;
		}

		#endregion
	}
}
