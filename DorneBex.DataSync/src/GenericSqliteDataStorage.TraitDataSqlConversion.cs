/*
 * Converts trait data between in-memory records and rows of the SQLite tables. On the write side,
 * GetColumnValuesSql builds the column list, the "?" placeholders and the parameter values for a
 * record, and ConvertTraitDataValueToSqlParameter turns each value into a scalar, a WKB blob,
 * joined text or a JSON array. On the read side, ConvertRowToTraitDataDictionary reads a JSON row
 * per trait column. List columns holding JSON arrays go through ConvertToMultiValueTraitData, and
 * the resulting entity is reconciled with the cache. Link values are written as bare row ids only
 * when the target's record type matches the column's related type.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace DorneBex.DataSync;

/// <summary>
/// Concrete data storage backed by an sqlite database file. The DB file should have been
/// generated using the <see cref="TemplateToDB"/> helper which takes a
/// <see cref="TemplateExport"/>.
/// </summary>
public partial class GenericSqliteDataStorage : ICachedDataStorage
{
	/// <summary>
	/// I/O for <see cref="TraitDataEntity"/>
	/// </summary>
	/// <param name="record"></param>
	/// <returns></returns>
	private (string columnNames, string columnParamIndexes, IEnumerable<object> columnValues, IList<TraitInfo> columnTraits) GetColumnValuesSql(Record record)
	{
		// Each entity is resolved by its dictionary key first and by its trait id second; a miss
		// is only logged here.
		List<TraitInfo> includedTraits = record.TraitDataEntities.Select(t =>
		{
			TraitInfo? l = LookupTraitInfoByRecordTypeTraitId(t.Key) ?? LookupTraitInfoByRecordTypeTraitId(t.Value.TraitId);
			if (l == null)
				Logger.LogDebug("Failed to find trait info for " + t.Key);

			return l!;
		}).ToList();

		// The separator assumes the caller wraps the result in outer brackets, e.g. columns A and
		// B give "A], [B", which becomes "[A], [B]".
		string columnNames = string.Join("], [",
			record.TraitDataEntities.Select(t =>
			{
				TraitInfo? l = LookupTraitInfoByRecordTypeTraitId(t.Key) ?? LookupTraitInfoByRecordTypeTraitId(t.Value.TraitId);
				if (l != null)
					return l.Column.Name;

				// Without trait info, the column name is derived from the trait id and the SQLite
				// type of the entity's data type.
				return IdConventions.ToColumnName(t.Value.TraitId, t.Value.DataType.ToSqliteDataType());
			})
		);

		// One placeholder per entity, so three entities give "?, ?, ?"; names, placeholders and
		// values all enumerate the same dictionary, which keeps their positions aligned.
		string columnParamIndexes = string.Join(", ", record.TraitDataEntities.Values.Select(t => "?"));
		// This sequence is lazy, so the conversions run when the caller enumerates it; JObject
		// results are sent as their JSON text.
		IEnumerable<object?> columnValues = record
			.TraitDataEntities
			.Select(t =>
				ConvertTraitDataValueToSqlParameter(record, t.Value))
			.Select(v =>
				v is JObject json
					? json.ToString()
					: v
			);

		return (columnNames, columnParamIndexes, columnValues!, includedTraits);
	}

	internal virtual object? ConvertTraitDataValueToSqlParameter(Record record, TraitDataEntity value)
	{
		// Geospatial values are written as WKB when possible; if no WKB is obtained, the value
		// falls through to the general handling below.
		if (value.DataType == DataType.GeoSpatial && !value.Deleted)
		{
			var geoSpatialTraitData = (record.CachedTraitData?.Values.OfType<GeoSpatialTraitData>()
				.FirstOrDefault(c => c.TraitId == value.TraitId));
			// A trait is looked up from the cache when the record has no cached trait data for
			// this trait.
			if (geoSpatialTraitData == null)
			{
				Trait? trait = Cache.TryGetCacheObject<Trait>(value.TraitId);
				if (trait != null)
					geoSpatialTraitData = new GeoSpatialTraitData(value, trait, this);
				else
					Logger.LogWarning("Failed to convert geospatial data to WKB");
			}

			if (geoSpatialTraitData != null && TryConvertGeoSpatialValueToWkb(geoSpatialTraitData, out byte[]? wkb))
				return wkb;
		}

		// Deleted values are stored as NULL, geospatial values included.
		if (value.Deleted)
			return null;
		
		object[] v = value.GetValues();
		// Zero or one value is returned directly unless the trait is a "_JARRAY" link or the
		// record's cached trait data marks it as a list trait; list traits fall through and are
		// stored as JSON.
		if (v.Length <= 1)
		{
			// not a list trait, just return the value as is

			// NOTE: this used to be the way for handling list traits
			// but as of the json_array_blob handling, we can't rely
			// on the type information alone anymore and instead have
			// to check trait info
			if (value.DataType != DataType.Link || !value.TraitId.Contains("_JARRAY"))
			{
				IReadOnlyDictionary<RecordTypeTrait, TraitDataBase>? cachedTraitData = record.CachedTraitData;

				if (!(cachedTraitData?.Values.FirstOrDefault(v => v.TraitId == value.TraitId)?.Trait.IsListTrait() is true))
				{
					object? firstValue = v.FirstOrDefault();
					// A single link id is shortened to a row id when its target type matches the
					// column, see GetLinkIdValueToExport.
					if (value.DataType == DataType.Link && firstValue is string id)
					{
						return GetLinkIdValueToExport(id,
							RecordTables.Values.SelectMany(t => t.Columns)
								.FirstOrDefault(c => c.Trait.Id == value.TraitId
									&& c.RecordTypeTrait.RecordTypeId == record.RecordTypeId));
					}
					// An empty value array yields null here.
					return firstValue;
				}
			}
		}

		if (value.DataType == DataType.Link)
		{
			TraitInfo? columnInfo = RecordTables.Values.SelectMany(t => t.Columns).FirstOrDefault(c => c.Trait.Id == value.TraitId
				&& c.RecordTypeTrait.RecordTypeId == record.RecordTypeId);
			// Non-string link values are dropped by OfType, so a link list with no string ids ends
			// up empty and is stored as NULL below.
			v = [.. v.OfType<string>().Select(s => GetLinkIdValueToExport(s, columnInfo))];
		}

		if (v.Length == 0)
			return null;

		// Traits whose id contains neither "_JARRAY" nor "JSON" have no JSON column: one value is
		// stored as is, strings are joined by newlines (["a","b"] gives "a\nb"), then display text
		// is tried, and only then JSON.
		if (!(value.TraitId.Contains("_JARRAY") || value.TraitId.Contains("JSON", StringComparison.OrdinalIgnoreCase)))
		{
			// we don't have a column to even put this data into
			// best effort to assure some kind of information gets there
			if (v.Length == 1)
				return v.First();
			else if (value.DataType == DataType.String)
			{
				// string data concat as is
				return string.Join('\n', v.Select(Convert.ToString));
			}

			if (!string.IsNullOrWhiteSpace(value.DisplayText))
			{
				Logger.LogDebug("Exporting {RecordName} {TraitId} as display text", record.Name, value.TraitId);
				return value.DisplayText;
			}

			Logger.LogWarning("Multi-value trait data will be serialized as JSON");
		}

		// non-string data or mixed null / non-null data. Return as JSON
		return JsonConvert.SerializeObject(v, Model.Helpers.JsonSerializeHelper.MetaDataSerializerSettings);
	}

	private static object GetLinkIdValueToExport(string s, TraitInfo? columnInfo)
	{
		string relatedRecordTypeId = s.GetRecordTypeIdFromRecordId();
		// The record-type trait's related type takes precedence; the trait's own related type is
		// consulted only when that is null. A mismatch keeps the full record id, e.g. an id of
		// another type stays whole.
		if ((columnInfo != null && columnInfo.RecordTypeTrait.RelatedRecordTypeId is not null && columnInfo.RecordTypeTrait.RelatedRecordTypeId != relatedRecordTypeId)
			|| (columnInfo?.RecordTypeTrait.RelatedRecordTypeId is null && columnInfo?.Trait.RelatedRecordTypeId != relatedRecordTypeId))
			return s;
		return s.GetRowIdFromRecordId();
	}

	protected virtual bool TryConvertGeoSpatialValueToWkb(GeoSpatialTraitData traitData, out byte[] wkb)
	{
		if (traitData.GeoValue?.Wkb is not null)
		{
			wkb = traitData.GeoValue.Wkb;
			return true;
		}

		// On failure the out value is an empty array, never null.
		wkb = [];
		return false;
	}

	/// <summary>
	/// I/O for <see cref="TraitDataEntity"/> and other sub tables
	/// </summary>
	/// <param name="row"></param>
	/// <param name="recordType"></param>
	/// <param name="recordTypeTraits"></param>
	/// <returns></returns>
	private async Task<Dictionary<RecordTypeTrait, TraitDataBase>> ConvertRowToTraitDataDictionary(JObject row, RecordType recordType, IReadOnlyCollection<RecordTypeTrait> recordTypeTraits, string objectId)
	{
		var traitData = new Dictionary<RecordTypeTrait, TraitDataBase>();
		foreach (RecordTypeTrait trait in recordTypeTraits)
		{
			// A row lacking the trait's column, or holding a non-scalar or null token there,
			// contributes no entry for that trait.
			string traitName = RecordTables[trait.RecordTypeId].Traits[trait].Name;
			if (row.TryGetValue(traitName, out JToken? value) == false)
				continue;

			try
			{
				if (value is not JValue JValue || JValue.Value is null)
					continue;

				TraitDataBase? d = null;

				// A list trait's string is parsed as a JSON array only if it contains '[' and
				// either the column type contains "_JARRAY" or the text starts with '[';
				// otherwise, or if the list conversion gives null, the scalar conversion is used.
				if (trait.Trait.IsListTrait() && RecordTables.ContainsKey(recordType.Id))
				{
					if (JValue.Value is string asString && asString.Contains('['))
					{
						if (RecordTables[recordType.Id].Columns.First(t => t.RecordTypeTrait == trait).Column.Type.Contains("_JARRAY") || asString.StartsWith('['))
						{
							var jarray = JArray.Parse(asString);
							d = await ConvertToMultiValueTraitData(trait, jarray);
						}
					}
				}

				d ??= await ConvertToTraitData(trait, JValue);

				if (d == null)
					continue;

				// The id is derived from the owning object id and the trait, so the same row and
				// trait always map to the same cache key.
				d.SetId(objectId.GetTraitDataId(trait));
				d.Storage = this;

				// If the cached entity's values JSON differs, the cache is updated with the new
				// entity and the new object is kept; if it matches, the cached instance is
				// returned instead, so callers share one object.
				if (Cache.HasCachedId(d.EntityType, d.Id))
				{
					var cached = Cache.TryGetCacheObject<TraitDataBase>(d.EntityType, d.Id);

					if (d.Entity.ValuesArrayJson != cached?.Entity.ValuesArrayJson)
					{
						Cache.Update(d.Entity, this);
					}
					else if (cached != null)
					{
						d = cached;
					}
				}

				traitData[trait] = d;
			}
			catch (Exception ex)
			{
				// Any failure for one trait, including NotSupportedException from list conversion,
				// is logged and that trait is skipped while the other traits continue.
				Logger.LogWarning(ex, $"Failed to convert {recordType.Name} {trait.Trait.Name} to traitData. {value.GetType()} " + value.ToString());
			}
		}
		return traitData;
	}

	private static AttachmentInfo[]? ConvertToAttachmentInfos(JArray v)
	{
		// An all-string array is treated as a list of names; each non-empty string becomes an
		// AttachmentInfo with an empty first field.
		if (v.All(t => t.Type == JTokenType.String))
		{
			// avoid serializer silliness about enums.
			IEnumerable<string?> asStrings = v.Values<string>();

			return [.. asStrings.Where(n => string.IsNullOrEmpty(n) == false).Select(n => new AttachmentInfo(string.Empty, n, null))];
		}

		// Otherwise the array is deserialized as attachment objects and null entries are removed.
		AttachmentInfo[]? items = v.ToObject<AttachmentInfo[]>();
		if (items is null)
			return null;

		return [.. items.Where(a => a != null)];
	}

	private async Task<TraitDataBase?> ConvertToMultiValueTraitData(RecordTypeTrait trait, JArray v)
	{
		// An empty array gives null, so the caller falls back to the scalar conversion.
		if (v.Count == 0)
			return null;

		switch (trait.Trait.DataType)
		{
			case DataType.String:
				{
					var items = v.ToObject<string[]>();
					return new StringTraitData(trait.Trait, null, items);
				}
			case DataType.Number:
				{
					var items = v.ToObject<long[]>();
					return new NumberTraitData(trait.Trait, null, items);
				}
			case DataType.Decimal:
				{
					var items = v.ToObject<double[]>();
					return new DecimalTraitData(trait.Trait, null, items);
				}
			case DataType.Bool:
				{
					var items = v.ToObject<bool[]>();
					return new BoolTraitData(trait.Trait, null, items);
				}
			case DataType.DateTime:
				{
					// The format is chosen from the first element only, so mixed arrays are read
					// as if every element had that element's type.
					if (v.First().Type is JTokenType.Integer or JTokenType.Float)
					{
						var items = v.ToObject<long[]>()!
							.Select(l =>
							{
								// Values above 999999999999 are read as Unix milliseconds and the
								// rest as seconds: 1700000000 is seconds, 1700000000000 is
								// milliseconds.
								DateTimeOffset dateTimeOffset = l > 999999999999
									? DateTimeOffset.FromUnixTimeMilliseconds(l)
									: DateTimeOffset.FromUnixTimeSeconds(l);
								return dateTimeOffset;
							}).ToArray();
						return new DateTimeTraitData(trait.Trait, null, items);
					}
					else if (v.First().Type is JTokenType.String)
					{
						var asStrings = v.ToObject<string[]>()!
							.Select(DateTimeOffset.Parse).ToArray();
						return new DateTimeTraitData(trait.Trait, null, asStrings);
					}
					else
					{
						var items = v.ToObject<DateTimeOffset[]>();
						return new DateTimeTraitData(trait.Trait, null, items);
					}
				}
			case DataType.Blob:
				{
					// blob traits can come out as base64 encoded or byte[][]
					if (v.First().Type is JTokenType.String)
					{
						string[]? items = v.ToObject<string[]>();
						// Base64 strings are decoded one by one; a null entry decodes to an empty
						// byte array.
						IEnumerable<byte[]>? asBytes = items?.Select(b => Convert.FromBase64String(b ?? string.Empty));

						return asBytes is null ? null : new BlobTraitData(trait.Trait, null, asBytes.ToArray());
					}
					else
					{
						byte[][]? items = v.ToObject<byte[][]>();
						return items is null ? null : new BlobTraitData(trait.Trait, null, items.ToArray());
					}
				}
			case DataType.GeoSpatial:
				{
					if (v.First().Type is JTokenType.Object)
						return new GeoSpatialTraitData(trait.Trait, null, null, v.ToObject<GeospatialValue[]>()!);

					else if (v.First().Type is JTokenType.String)
					{
						string[]? items = v.ToObject<string[]>();
						GeospatialValue[]? asGeospatialValues = items?.Select(geoJsonCandidate =>
						{
							GeospatialValue? item = null;
							// Strings that look like serialized GeospatialValue JSON, containing
							// "geoJson", "maxX" and '{', are deserialized; any other string, or a
							// failed deserialization, is wrapped raw as both of the first two
							// fields.
							if (geoJsonCandidate?.Contains("geoJson") == true
									&& geoJsonCandidate.Contains("maxX") && geoJsonCandidate.Contains('{'))
							{
								item = JsonConvert.DeserializeObject<GeospatialValue>(geoJsonCandidate, Model.Helpers.JsonSerializeHelper.MetaDataSerializerSettings);
							}
							item ??= new GeospatialValue(geoJsonCandidate, geoJsonCandidate, null, null, null, null);
							return item;
						}).ToArray();

						if (asGeospatialValues is null)
							return null;

						return new GeoSpatialTraitData(trait.Trait, null, null, asGeospatialValues);
					}

					// Only object and string elements are handled; anything else throws and is
					// caught by the caller's per-trait handler.
					throw new NotSupportedException("Unsupported geospatial list value");
				}
			case DataType.Attachment:
				{
					AttachmentInfo[]? asAttachmentInfo = ConvertToAttachmentInfos(v);
					if (asAttachmentInfo is null)
						return null;
					return new AttachmentTraitData(trait.Trait, asAttachmentInfo);
				}
			case DataType.Logic:
				{
					throw new NotSupportedException("Logic list values are not supported");
				}
			case DataType.Link:
				{
					string[]? asString = null;

					// Integer arrays hold bare row ids and are prefixed with the related record
					// type, e.g. type "T" and 5 give "T_5", mirroring GetLinkIdValueToExport on
					// the write side.
					if (v.All(t => t.Type == JTokenType.Integer))
					{
						long[] ids = v.ToObject<long[]>()!;
						string relatedRecordTypeId = trait.RelatedRecordTypeId ?? trait.Trait.RelatedRecordTypeId;
						IEnumerable<string> asLongs = ids.Select(id => relatedRecordTypeId + '_' + id);
						asString = [.. asLongs];
					}

					asString ??= v.ToObject<string[]>()!;

					var targetRecords = new List<Record>();
					foreach (string linkId in asString)
					{
						// A null id throws here; unresolved ids are logged and skipped, so the
						// result holds only the records that were found.
						Record? target = await LookupRecord(linkId ?? throw new NullReferenceException("Link data missing value"));
						if (target is null)
						{
							Logger.LogWarning($"Failed to lookup target record {linkId} for relationship field {trait.Trait.Name} ({trait.Id})");
							continue;
						}

						targetRecords.Add(target);
					}

					// If no target is found at all, null is returned rather than an empty link.
					if (targetRecords.Count == 0)
					{
						Logger.LogWarning("Failed to find target records from link IDs");
						return null;
					}

					return new LinkTraitData(trait.Trait, [.. targetRecords]);
				}
			default:
				Logger.LogWarning("TODO: Unsupported TraitData value type");
				return null;
		}
	}
}
