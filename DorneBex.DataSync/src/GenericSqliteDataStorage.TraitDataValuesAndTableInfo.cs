using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;

namespace DorneBex.DataSync;

public partial class GenericSqliteDataStorage : ICachedDataStorage, IDataStorage, ITemplateStorage, ITransactionalStorage, IDisposable, IAsyncDisposable
{
	private async Task<TraitDataBase?> ConvertToTraitData(RecordTypeTrait trait, JValue v)
	{
		switch (trait.Trait.DataType)
		{
			case DataType.String:
				{
					string str;
					switch (v.Value)
					{
						case byte[] raw:
							// Bytes are decoded as UTF-8 text. Any other token type gives no trait
							// data.
							str = Encoding.UTF8.GetString(raw);
							break;
						case string val:
							str = val;
							break;
						default:
							return null;
					}
					return new StringTraitData(trait.Trait, null, str);
				}
			case DataType.Number:
				{
					// Non-long tokens, such as floats or numeric strings, go through Newtonsoft
					// conversion, which can throw on values it cannot convert.
					var number = v.Value is long l ? l : v.ToObject<long>();
					return new NumberTraitData(trait.Trait, null, number);
				}
			case DataType.Decimal:
				{
					var dec = v.Value is double d ? d : v.ToObject<double>();
					return new DecimalTraitData(trait.Trait, null, dec);
				}
			case DataType.Bool:
				{
					var boolValue = v.Value is bool valBool ? valBool : v.ToObject<bool>();
					return new BoolTraitData(trait.Trait, null, boolValue);
				}
			case DataType.DateTime:
				{
					switch (v.Type)
					{
						case JTokenType.Integer:
						case JTokenType.Float:
							//
							// When there are no milliseconds:
							//	SQLite: 1680012312 (length 10)
							//	BSON: 1680012312 (length 10)
							//
							// When there ARE milliseconds:
							//	SQLite: 1680012234000 (length 13)
							//	BSON: 1680012234123 (length 13)
							//

							var epoch = v.Value is long l ? l : v.ToObject<long>();
							// Values of twelve digits or more are read as milliseconds, anything
							// smaller as seconds. For example, 1680012234123 and 946684800000 become
							// FromUnixTimeMilliseconds, while 1680012312 becomes
							// FromUnixTimeSeconds.
							var offset = epoch > 99_999_999_999
								? DateTimeOffset.FromUnixTimeMilliseconds(epoch)
								: DateTimeOffset.FromUnixTimeSeconds(epoch);
							return new DateTimeTraitData(trait.Trait, null, offset);
						case JTokenType.String:
							// SQLite stores DateTime as a string
							var stringDateVal = v.Value as string;
							return DateTimeOffset.TryParse(stringDateVal, out var dt)
								? new DateTimeTraitData(trait.Trait, null, dt)
								: new DateTimeTraitData(trait.Trait, null, Array.Empty<DateTimeOffset>());
						default:
							{
								// BSON stores as a C# datetime encoded
								var modelObject = v.ToObject<DateTimeOffset>();
								return new DateTimeTraitData(trait.Trait, null, modelObject);
							}
					}
				}
			case DataType.Blob:
				{
					if (v.Type == JTokenType.String)
					{
						//SQLite stores blobs as an encoded string value	
						var stringVal = v.Value as string;
						// A null string is treated as empty, which decodes to an empty byte array.
						var byteArrayValue = Convert.FromBase64String(stringVal ?? string.Empty);
						return new BlobTraitData(trait.Trait, null, byteArrayValue);
					}

					//BSON stores as an actual byte array
					var modelObject = v.Value as byte[] ?? v.ToObject<byte[]>();
					return new BlobTraitData(trait.Trait, null, modelObject);
				}
			case DataType.GeoSpatial:
				{
					switch (v.Type)
					{
						case JTokenType.String:
							{
								//SQLite
								var stringVal = v.Value as string;

								GeospatialValue? deserialized = null;
								// Only strings that look like a serialized GeospatialValue object
								// are deserialized. Any other string is kept as-is as the raw
								// value.
								if (stringVal?.Contains("geoJson") == true && stringVal.Contains("maxX") && stringVal.Contains('{'))
								{
									//JSON serialized from TerraStore
									deserialized = JsonConvert.DeserializeObject<GeospatialValue>(stringVal, JsonSerializeHelper.MetaDataSerializerSettings);
								}

								if (stringVal == null)
								{
									Logger.LogWarning($"Failed to deserialize Geospatial value: {v.Value}");
									return null;
								}

								// If the string was not recognised as serialized JSON, the same
								// text is used for both constructor arguments.
								deserialized ??= new GeospatialValue(stringVal, stringVal, null, null, null, null);

								return new GeoSpatialTraitData(trait.Trait, deserialized);
							}
						//BSON
						default:
							var byteVal = v.Value as byte[] ?? v.ToObject<byte[]>();

							if (byteVal == null || byteVal.Length == 0)
							{
								Logger.LogWarning($"Failed to deserialize geospatial data bytes");
								return null;
							}

							var geospatialValues = await GeospatialConverter.Convert(byteVal, (GeoSpatialValueTypes?)trait.Trait.ValueType);
							// An empty conversion result yields no trait data at all, rather than
							// a trait that holds an empty value list.
							return geospatialValues.Length == 0 ? null : new GeoSpatialTraitData(trait.Trait, null, null, geospatialValues);
					}
				}
			case DataType.Attachment:
				{
					//SQlite
					var stringVal = v.Value as string;
					// A null value deserializes from an empty string, so the attachment info
					// passed on can be null.
					var deserialized = JsonConvert.DeserializeObject<AttachmentInfo>(stringVal ?? string.Empty);

					return new AttachmentTraitData(trait.Trait, deserialized);
				}
			case DataType.Logic:
				throw new NotImplementedException();
			case DataType.Link:
				{
					if (v.Type == JTokenType.Integer)
					{
						var targetId = v.ToObject<long>();
						// The record type trait's own related type takes precedence over the
						// trait's default. An integer link has no meaning without one of them.
						if ((trait.RelatedRecordTypeId ?? trait.Trait.RelatedRecordTypeId) is not
						    { } relatedRecordTypeId)
						{
							Logger.LogWarning(
								$"Cannot import {trait.Trait.Name} ({trait.Id}) link to {targetId} because related type is not specified");
							return null;
						}

						// The integer is only the target's local id, so it is combined with the
						// related type to form the full record id.
						var linkId = IdConventions.GetRecordId(relatedRecordTypeId, targetId);
						// A link whose target cannot be found aborts the conversion with an
						// exception, rather than returning null like the other unreadable values.
						return new LinkTraitData(trait.Trait, await LookupRecord(linkId) ??
							throw new InvalidOperationException("Failed to lookup target record: " + linkId), id: null);
					}
					else
					{
						var linkId = v.Value as string;
						return new LinkTraitData(trait.Trait, await LookupRecord(linkId ??
							throw new NullReferenceException("Link data missing value")) ??
							throw new InvalidOperationException("Failed to lookup target record: " + linkId), id: null);
					}
				}
			default:
				Logger.LogWarning($"TODO: Unsupported TraitData value type");
				return null;
		}
	}

	/// <summary>
	/// Deletes all records from the specific record type
	/// Intended for use with "record type sync" files where all records for the given type are provided
	/// </summary>
	public async Task DeleteOrphanedRecords(string recordTypeId)
	{
		if (Connections == null)
		{
			throw new InvalidOperationException();
		}

		// The table is named after the record type id. Closing brackets are doubled so the id
		// stays a single bracket-quoted identifier.
		await Connections.ExecuteAsync($"DELETE FROM [{recordTypeId?.Replace("]", "]]")}]");
	}

	public int PendingTransactions => Connections?.PendingTransactions ?? 0;

	public async ValueTask DoInTransaction(
		Func<CancellationToken, ValueTask<TransactionCompletionBehavior>> action,
		CancellationToken cancellationToken)
	{
		if (Connections == null)
		{
			throw new InvalidOperationException("A connection is not available to start a savepoint transaction");
		}

		await Connections.DoInTransaction(action, cancellationToken);
	}

	private void SyncCachedTraitData(Record owningRecord,
		string recordTypeTraitId, TraitDataEntity traitData, Record record)
	{
		if (owningRecord.TraitData.TryGetValue(recordTypeTraitId, out ITraitData? traitModel) &&
		    traitModel is TraitDataBase traitDataModel)
		{
			// The cached model takes the stored entity's id, so that later lookups by entity id
			// find it.
			if (traitDataModel.Id != traitData.Id)
			{
				traitDataModel.SetId(traitData.Id);
			}

			// The trait was already added to the record, so add it to the cache.
			// There should only be one trait per trait type per record (no trait lists),
			// So we do not need to check whether this trait is already tracked in the cache.
			Cache.TrackDomainObject(traitDataModel, owningRecord);

			if (traitDataModel is LinkTraitData linkTraitData)
			{
				SyncCachedLinkTraitData(linkTraitData, recordTypeTraitId, record);
			}
		}
		else
		{
			// With no model on the owning record, only link traits need cache work: deleted links
			// are evicted, and existing cached links are refreshed.
			var recordTypeTrait = GetTrait(traitData.TraitId);
			if (recordTypeTrait?.DataType == DataType.Link)
			{
				if (traitData.Deleted)
				{
					Cache.TryRemove(traitData.ToKey(), null, true);
				}
				else
				{
					var link = Cache.TryGetCacheObject<LinkTraitData>(UintaDataType.TraitData, traitData.Id);
					if (link is not null)
					{
						SyncCachedLinkTraitData(link, recordTypeTraitId, record);
					}
				}
			}
		}

		// The entity is pushed into the cache in every branch, after any id and link syncing
		// above.
		Cache.Update(traitData, this);
	}

	private void SyncCachedLinkTraitData(LinkTraitData linkData, string recordTypeTraitId, Record record)
	{
		var recordTypeTrait = LookupRecordTypeTrait(recordTypeTraitId);
		if (recordTypeTrait is null || linkData.TargetRecord is null)
		{
			Logger.LogWarning($"Cannot create a link for record {record.Id}");
			return;
		}

		//create or update link
		var link = new Link(recordTypeTrait, record, linkData.TargetRecord);

		// An unseen link id is tracked and announced as an insert. A known id raises an update,
		// using the cached instance when there is one.
		if (Cache.HasCachedId(link.EntityType, link.Id) == false)
		{
			//new link (indexer only, shouldn't happen)
			Cache.TrackDomainObject(link, this);
			RaiseDataInserted(new DataObjectChangedEventArgs(link, ChangeType.Insert));
		}
		else
		{
			// Update events prefer the cached instance, so that subscribers see the object they
			// already hold.
			var existing = Cache.TryGetCacheObject<Link>(link.Id);

			RaiseDataUpdated(new DataObjectChangedEventArgs(existing ?? link, ChangeType.Update));
		}
	}

	/// <summary>
	/// Information about a database table.
	/// </summary>
	public record TableInfo
	{
		private readonly IReadOnlyList<TraitInfo> _columns;

		/// <summary>
		/// Information about a database table.
		/// </summary>
		/// <param name="recordType">The <see cref="RecordType"/> for the table.</param>
		/// <param name="columns">A collection of columns for the table.</param>
		/// <param name="idBeforeInsert">The id of the record type before inserting it.</param>
		public TableInfo(
			RecordType recordType,
			IReadOnlyList<TraitInfo> columns,
			string idBeforeInsert)
		{
			RecordType = recordType;
			_columns = columns;
			IdBeforeInsert = idBeforeInsert;
			// Traits is rebuilt whenever Columns is set, so the two stay consistent. Duplicate
			// RecordTypeTrait entries make ToDictionary throw.
			Traits = Columns.ToDictionary(k => k.RecordTypeTrait, k => k.Column);
		}

		/// <summary>
		/// The mapped traits.
		/// </summary>
		public IReadOnlyList<TraitInfo> Columns
		{
			get => _columns;
			init
			{
				_columns = value;
				Traits = Columns.ToDictionary(k => k.RecordTypeTrait,
					k => k.Column);
			}
		}

		/// <summary>
		/// Gets the id if the <see cref="RecordType"/>
		/// before it is inserted.
		/// </summary>
		public string IdBeforeInsert { get; init; }

		/// <summary>
		/// The <see cref="RecordType"/> for the table.
		/// </summary>
		public RecordType RecordType { get; init; }

		/// <summary>
		/// Traits mapped to their columns.
		/// </summary>
		public Dictionary<RecordTypeTrait, ColumnInfo> Traits { get; private init; }
	}

	public record TraitInfo(Trait Trait, ColumnInfo Column, RecordTypeTrait RecordTypeTrait);

	public partial record ColumnInfo(
		[JsonProperty("cid")] int ColumnId,
		string Name,
		string Type,
		bool NotNull,
		[JsonProperty("dflt_value")] string? DefaultValue = null,
		[JsonProperty("pk")] bool PrimaryKey = false
	);
}
