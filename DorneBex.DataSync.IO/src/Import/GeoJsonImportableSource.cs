/*
 * Exposes one set of GeoJSON features as an import source. Fields are discovered lazily, on a
 * background task, by scanning every feature's "properties" object. Each feature becomes a record
 * that reads typed values from those properties when asked. The field list starts with the name
 * field, adds the id field unless the feature ids look generated, then lists property names in
 * first-seen order, and ends with a geometry field for the record set's geometry type. With
 * auto-import on, each property's type is inferred from the values seen; otherwise every property
 * is a string.
 */
using System.Collections.Immutable;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Gis;
using DorneBex.Mvvm;

using DotNext.Threading;

using Microsoft.Extensions.Logging;

using NetTopologySuite.Geometries;

using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.IO.Import;

public sealed class GeoJsonImportableSource : ImportableSource
{
	/// <summary>
	/// A null recordSet throws, while null deferredWarnings becomes an empty list. The source id
	/// joins the file name and the record set id with a space, for example "roads.geojson layer1",
	/// before normalizing. It falls back to the bare record set id if normalization returns null.
	/// </summary>
	internal GeoJsonImportableSource(RecordSet recordSet, string sourceFileName, bool isAutoImport, IReadOnlyList<string> deferredWarnings, ILogger? logger)
		: base(logger)
	{
		_recordSet = recordSet ?? throw new ArgumentNullException(nameof(recordSet));
		_isAutoImport = isAutoImport;
		_deferredWarnings = deferredWarnings ?? [];

		// AsyncLazy runs DiscoverFields once, on the thread pool, the first time fields are
		// requested. Later callers share that result, including the deferred warnings it emits.
		_fields = new(_ => Task.Run(DiscoverFields));
		// Lazy fixes the random colour on first use, so repeated GetStyle calls return the same
		// colour. The colour is passed both to the constructor and as the stroke.
		_style = new(() =>
		{
			var icon = recordSet.GeometryType switch
			{
				GeoSpatialValueTypes.Point => AppIcon.Placemark,
				GeoSpatialValueTypes.Line => AppIcon.Line,
				GeoSpatialValueTypes.Polygon => AppIcon.Polygon,
				GeoSpatialValueTypes.MultiGeometry => AppIcon.MultiGeometry,
				_ => AppIcon.Map
			};
			var color = SelectableColors.GetRandomColor(false).HexColor;
			return new((int)icon, color) { Stroke = color };
		});

		var id = ReservedDatabase.NormalizeIdentifier(sourceFileName + " " + recordSet.Id) ?? recordSet.Id;
		Descriptor = new ImportableSourceDescriptor(id, recordSet.Name,
			"Imported from " + sourceFileName);
	}

	public override ImportableSourceDescriptor Descriptor { get; }

	public override SpatialReferenceConfigurability SpatialReferenceConfigurability
		=> SpatialReferenceConfigurability.Fixed;

	/// <summary>
	/// CancellationToken.None keeps one caller from cancelling the discovery task that other
	/// callers share.
	/// </summary>
	public override async Task<IReadOnlyList<ImportableField>> GetFields()
		=> await _fields.WithCancellation(CancellationToken.None);

	public override Task<IReadOnlyDictionary<string, object?>> GetMetadata()
		=> Task.FromResult<IReadOnlyDictionary<string, object?>>(ImmutableDictionary<string, object?>.Empty);

	/// <summary>
	/// Row numbers are 1-based: index 0 becomes row 1. That row number feeds fallback record ids
	/// such as "&lt;sourceId&gt;_1" and warning messages.
	/// </summary>
	public override IAsyncEnumerable<IImportableRecord> GetRecords()
		=> _recordSet.Features
			.Select((feature, index) => (IImportableRecord)new GeoJsonFeatureImportableRecord(this, feature, index + 1))
			.ToAsyncEnumerable();

	public override Task<int> GetRecordCount()
		=> Task.FromResult(_recordSet.Features.Count);

	public override Task<StyleMetaData> GetStyle()
		=> Task.FromResult(_style.Value);

	public override Task<ImportableSourceValidationError?> ValidateSource()
		=> Task.FromResult<ImportableSourceValidationError?>(null);

	/// <summary>
	/// The result is an ordered list: name field, optional id field, property fields, then the
	/// geometry field last.
	/// </summary>
	private IReadOnlyList<ImportableField> DiscoverFields()
	{
		// Warnings collected before this source existed are reported here, so they surface when
		// the fields are first read.
		foreach (var warning in _deferredWarnings)
		{
			Warn(warning);
		}

		var fields = new List<ImportableField> { ImportableField.NameField };
		// If no feature has an id, FeatureIdsLookGenerated returns false and the id field is still
		// offered.
		if (!FeatureIdsLookGenerated())
		{
			fields.Add(ImportableField.IdField);
		}

		var orderedNames = new List<string>();
		// Deduplication ignores case, so "Height" and "height" yield one field named after the
		// first spelling seen. orderedNames keeps first-seen order.
		var discoveredNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var feature in _recordSet.Features)
		{
			var properties = feature["properties"] as JObject;
			if (properties == null)
			{
				continue;
			}

			foreach (var property in properties.Properties())
			{
				if (string.IsNullOrEmpty(property.Name))
				{
					continue;
				}

				if (discoveredNames.ContainsKey(property.Name))
				{
					continue;
				}

				// Names that match the reserved name or id fields are skipped, because those
				// fields are already in the list.
				if (ImportableField.MatchesAnyName(property.Name, ImportableField.NameField, ImportableField.IdField))
				{
					continue;
				}

				if (IsGnssMetadataProperty(property.Name))
				{
					// Captured via ImportablePartialGeometry.Metadata in GetGeometry; not a schema field.
					continue;
				}

				discoveredNames[property.Name] = property.Name;
				orderedNames.Add(property.Name);
			}
		}

		// Inference rescans every feature once per property, so auto-import costs grow with
		// properties times features.
		foreach (var name in orderedNames)
		{
			if (_isAutoImport)
			{
				var (dataType, decimals, metaData) = InferFieldType(name);
				fields.Add(new ImportableField(name, name, dataType, decimals) { MetaData = metaData });
			}
			else
			{
				fields.Add(new ImportableField(name, name, DataType.String, null));
			}
		}

		fields.Add(ImportableField.ForGeometry(_recordSet.GeometryType));

		return fields;
	}

	/// <summary>
	/// Classifies a property by the JSON token types seen across all features. Nulls, missing
	/// values and whitespace-only strings are ignored. Order of checks: complex values give text,
	/// then numbers, booleans, dates, a select list, and plain text as the fallback.
	/// </summary>
	private (DataType DataType, int? Decimals, ImportableFieldMetaData? MetaData) InferFieldType(string propertyName)
	{
		var sawInteger = false;
		var sawFloat = false;
		var sawBoolean = false;
		var sawText = false;
		var sawComplex = false;
		var observedCount = 0;
		var distinctValues = new Dictionary<string, int>(StringComparer.Ordinal);

		foreach (var feature in _recordSet.Features)
		{
			if (feature["properties"] is not JObject properties)
			{
				continue;
			}

			// The JObject indexer matches the exact spelling, so only values under this casing of
			// the name are counted.
			var token = properties[propertyName];
			if (token == null ||
				token.Type == JTokenType.Null ||
				token.Type == JTokenType.Undefined)
			{
				continue;
			}

			if (IsEffectivelyEmptyString(token, out _))
			{
				continue;
			}

			observedCount += 1;
			switch (token.Type)
			{
				case JTokenType.Integer:
					sawInteger = true;
					break;
				case JTokenType.Float:
					sawFloat = true;
					break;
				case JTokenType.Boolean:
					sawBoolean = true;
					break;
				// Date tokens count as text, keyed by their ToString form, so the date check below
				// can re-parse them.
				case JTokenType.Date:
					sawText = true;
					var dateKey = token.ToString() ?? string.Empty;
					distinctValues[dateKey] = distinctValues.GetValueOrDefault(dateKey) + 1;
					break;
				case JTokenType.String:
				case JTokenType.Guid:
				case JTokenType.TimeSpan:
				case JTokenType.Uri:
					sawText = true;
					var strKey = token.Value<string>() ?? string.Empty;
					distinctValues[strKey] = distinctValues.GetValueOrDefault(strKey) + 1;
					break;
				// Objects, arrays and any other token type mark the property as complex.
				default:
					sawComplex = true;
					break;
			}
		}

		const DataType TextType = DataType.String;

		if (observedCount == 0)
		{
			// No data observed across the dataset - default to text.
			return (TextType, null, null);
		}

		if (sawComplex)
		{
			// Object or array values - extract as text.
			return (TextType, null, null);
		}

		var sawNumber = sawInteger || sawFloat;
		var textKeys = distinctValues.Keys
			.Where(key => !string.IsNullOrEmpty(key))
			.ToList();
		// Both checks need at least one non-empty text key. Any key that fails to parse clears the
		// flag.
		var allIntegers = textKeys.Count > 0 && textKeys.All(key => long.TryParse(key, out _));
		var allNumbers = textKeys.Count > 0 && textKeys.All(key => double.TryParse(key, out _));

		// Numbers, or text that always parses as a number.
		var isNumeric = !sawBoolean && ((sawNumber && !sawText) || (sawText && allNumbers));
		if (isNumeric)
		{
			// Decimals is 0 in both numeric results; only the type differs.
			var needsDecimal = sawFloat || (sawText && !allIntegers);
			if (!needsDecimal)
			{
				return (DataType.Number, 0, null);
			}

			return (DataType.Decimal, 0, null);
		}

		// Bool needs every observed value to be a JSON boolean. A mix of booleans and the text
		// "yes" falls through to text.
		if (sawBoolean && !sawNumber && !sawText)
		{
			return (DataType.Bool, 0, null);
		}

		if (sawText && !sawNumber && !sawBoolean)
		{
			// Reached only when the text is not all numeric, so strings like "12" were already
			// classified above. Every distinct key must parse as a DateTime.
			if (distinctValues.Keys.All(key => !string.IsNullOrEmpty(key) && DateTime.TryParse(key, out _)))
			{
				return (DataType.DateTime, 0, null);
			}
		}

		if (sawText && !sawNumber && !sawBoolean)
		{
			// Text with a small set of repeated values is offered as a select list.
			var distinctCount = distinctValues.Count;
			// Needs 3 to 49 distinct values, at least 10 observations, and more than two
			// observations per distinct value. For example, 12 values with 5 distinct pass (10 <
			// 12). 8 values with 4 distinct fail the count of 10.
			if (distinctCount > 2 && distinctCount < 50 && observedCount >= 10 && distinctCount * 2 < observedCount)
			{
				var emptyCount = distinctValues.GetValueOrDefault(string.Empty);
				// The empty key may make up at most 80% of observations: with 20 observed, up to
				// 16 empty.
				if (emptyCount <= observedCount / 1.25)
				{
					var metaData = new ImportableFieldMetaData
					{
						SelectListOptions = new SelectListOptions
						{
							UserCanAdd = true
						},
						SelectListItems = distinctValues.Keys
							 .Where(key => !string.IsNullOrEmpty(key))
							 .Select(value => new SelectListItem(value))
							 .ToArray()
					};
					return (TextType, 10, metaData);
				}
			}
		}

		return (TextType, 0, null);
	}

	/// <summary>
	/// Name lookup ignores case, so "GNSS" matches too.
	/// </summary>
	private static bool IsGnssMetadataProperty(string name)
	{
		foreach (var candidate in GnssMetadataPropertyNames)
		{
			if (string.Equals(candidate, name, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Null or missing ids return null. Other tokens, such as numbers, are converted through
	/// Value&lt;string&gt;.
	/// </summary>
	private static string? GetFeatureId(JObject feature)
	{
		var idToken = feature["id"];
		if (idToken == null || idToken.Type == JTokenType.Null)
		{
			return null;
		}

		return idToken.Value<string>();
	}

	/// <summary>
	/// An id counts as generated only if it is longer than 9 characters and UintaId.IsUuid accepts
	/// it.
	/// </summary>
	private static bool IsGeneratedId(string? id)
	{
		return id != null && id.Length > 9 && UintaId.IsUuid(id);
	}

	/// <summary>
	/// Ids ["&lt;uuid&gt;", null, "&lt;uuid&gt;"] return true. Ids ["&lt;uuid&gt;", "42"] return
	/// false at the first non-generated id. No ids at all return false.
	/// </summary>
	private bool FeatureIdsLookGenerated()
	{
		var hasAnyId = false;
		foreach (var feature in _recordSet.Features)
		{
			var id = GetFeatureId(feature);
			if (string.IsNullOrEmpty(id))
			{
				continue;
			}

			hasAnyId = true;
			if (!IsGeneratedId(id))
			{
				return false;
			}
		}

		return hasAnyId;
	}

	internal sealed record RecordSet(string Id, string Name, GeoSpatialValueTypes GeometryType, IReadOnlyList<JObject> Features);

	/// <summary>
	/// Wraps one feature and serves field values from its properties, plus the synthesized name and
	/// id.
	/// </summary>
	private sealed class GeoJsonFeatureImportableRecord : ParsedFieldImportableRecord
	{
		/// <summary>
		/// The descriptor id is the raw feature id whenever present, even a generated one;
		/// otherwise it is "&lt;sourceId&gt;_&lt;row&gt;". The record name prefers the display
		/// name, then a non-generated raw id, then "&lt;set name&gt; &lt;row&gt;". Row 3 with no
		/// name and a UUID id in set "Parcels" is named "Parcels 3".
		/// </summary>
		public GeoJsonFeatureImportableRecord(GeoJsonImportableSource source, JObject feature, int rowNumber)
		{
			_source = source;
			_feature = feature ?? throw new ArgumentNullException(nameof(feature));
			// A missing or non-object "properties" value becomes an empty object, so every lookup
			// returns null.
			_properties = feature["properties"] as JObject ?? [];
			_rowNumber = rowNumber;

			var rawId = GetFeatureId(feature);
			var recordId = IsGeneratedId(rawId) ? null : rawId;
			var feature0Id = CreateRecordId(source, rowNumber);
			var featureName = ExtractDisplayName(_properties);
			var recordName = featureName ?? recordId ?? $"{source._recordSet.Name} {rowNumber}";
			Descriptor = new ImportableRecordDescriptor(rawId ?? feature0Id, recordName, null, source.Descriptor);
		}

		private static string CreateRecordId(GeoJsonImportableSource source, int rowNumber)
		{
			return $"{source.Descriptor.Id}_{rowNumber}";
		}

		public override ImportableRecordDescriptor Descriptor { get; }

		/// <summary>
		/// Unlike the typed getters, whitespace-only strings are returned as they are. Objects and
		/// arrays come back as compact JSON.
		/// </summary>
		public override IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name)
		{
			var value = GetFieldValue(name);
			if (value == null)
			{
				return Array.Empty<ParsedFieldValue<string>>().ToAsyncEnumerable();
			}

			return new[] { new ParsedFieldValue<string>(value, value) }.ToAsyncEnumerable();
		}

		public override IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name)
		{
			var token = GetFieldToken(name);
			if (token == null ||
				token.Type == JTokenType.Null ||
				IsEffectivelyEmptyString(token, out _))
			{
				return Array.Empty<ParsedFieldValue<long>>().ToAsyncEnumerable();
			}

			long number;
			string raw;
			switch (token.Type)
			{
				case JTokenType.Integer:
					number = token.Value<long>();
					raw = number.ToString();
					break;
				case JTokenType.Float:
					// The cast truncates toward zero: 3.9 becomes 3, while raw keeps "3.9".
					number = (long)token.Value<double>();
					raw = token.ToString()!;
					break;
				case JTokenType.String:
					var text = token.Value<string>()!;
					// Numeric text must parse as a whole long; "4.5" throws ImportException.
					if (!long.TryParse(text, out number))
					{
						throw new ImportException("The value was not a number");
					}
					raw = text;
					break;
				default:
					throw new ImportException("The value was not a number");
			}

			return new[] { new ParsedFieldValue<long>(number, raw) }.ToAsyncEnumerable();
		}

		public override IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name)
		{
			var token = GetFieldToken(name);
			if (token == null ||
				token.Type == JTokenType.Null ||
				IsEffectivelyEmptyString(token, out _))
			{
				return Array.Empty<ParsedFieldValue<double>>().ToAsyncEnumerable();
			}

			double decimalValue;
			string raw;
			switch (token.Type)
			{
				case JTokenType.Integer:
				case JTokenType.Float:
					decimalValue = token.Value<double>();
					raw = token.ToString()!;
					break;
				case JTokenType.String:
					var text = token.Value<string>()!;
					if (!double.TryParse(text, out decimalValue))
					{
						throw new ImportException($"The value '{text}' for field '{name}' was not a decimal");
					}
					raw = text;
					break;
				default:
					throw new ImportException($"The value for field '{name}' was not a decimal");
			}

			return new[] { new ParsedFieldValue<double>(decimalValue, raw) }.ToAsyncEnumerable();
		}

		/// <summary>
		/// Returns null rather than an empty sequence when there is no value.
		/// </summary>
		public override Task<ParsedFieldValue<bool>?> GetBoolean(string name)
		{
			var token = GetFieldToken(name);
			if (token == null ||
				token.Type == JTokenType.Null ||
				IsEffectivelyEmptyString(token, out _))
			{
				return Task.FromResult<ParsedFieldValue<bool>?>(null);
			}

			if (token.Type == JTokenType.Boolean)
			{
				var value = token.Value<bool>();
				return Task.FromResult<ParsedFieldValue<bool>?>(new ParsedFieldValue<bool>(value, value.ToString()));
			}

			// Any non-boolean token is read as text and passed to ParsedFieldValue.TryParseBool.
			// If that fails, ImportException is thrown.
			var text = token.Value<string>()!;
			if (!ParsedFieldValue.TryParseBool(text, out var parsed))
			{
				throw new ImportException("The value was not a boolean");
			}

			return Task.FromResult<ParsedFieldValue<bool>?>(parsed);
		}

		public override IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name)
		{
			var token = GetFieldToken(name);
			if (token == null ||
				token.Type == JTokenType.Null ||
				IsEffectivelyEmptyString(token, out _))
			{
				return Array.Empty<ParsedFieldValue<DateTime>>().ToAsyncEnumerable();
			}

			if (token.Type == JTokenType.Date)
			{
				var dateValue = token.Value<DateTime>();
				// The raw text for Date tokens is the round-trip "O" format.
				return new[] { new ParsedFieldValue<DateTime>(dateValue, dateValue.ToString("O")) }.ToAsyncEnumerable();
			}

			var text = token.Value<string>()!;
			if (!DateTime.TryParse(text, out var parsedDate))
			{
				throw new ImportException("The value was not a date/time");
			}

			return new[] { new ParsedFieldValue<DateTime>(parsedDate, text) }.ToAsyncEnumerable();
		}

		/// <summary>
		/// Only the geometry field name is accepted; any other name throws ArgumentException.
		/// </summary>
		public override IAsyncEnumerable<ImportableGeometry> GetGeometry(string name)
		{
			var geometryField = ImportableField.ForGeometry(_source._recordSet.GeometryType);
			if (!geometryField.MatchesName(name))
			{
				throw new ArgumentException("The field does not match the geometry field");
			}

			var geometryToken = _feature["geometry"];
			if (geometryToken == null || geometryToken.Type == JTokenType.Null)
			{
				return Array.Empty<ImportableGeometry>().ToAsyncEnumerable();
			}

			var serialized = geometryToken.ToString();
			Geometry geometry;
			// Parse failures and empty geometries add a warning naming the row and yield nothing,
			// so the import continues with the other features.
			try
			{
				geometry = GeoJson.FromGeoJson(serialized);
			}
			catch (Exception ex)
			{
				_source.Warn($"Failed to parse geometry for feature {_rowNumber}: {ex.Message}");
				return Array.Empty<ImportableGeometry>().ToAsyncEnumerable();
			}

			if (geometry == null || geometry.IsEmpty)
			{
				_source.Warn($"Geometry for feature {_rowNumber} was empty and was skipped");
				return Array.Empty<ImportableGeometry>().ToAsyncEnumerable();
			}

			var geometryType = _source._recordSet.GeometryType == GeoSpatialValueTypes.MultiGeometry
				? GeoSpatialValueTypes.MultiGeometry
				: _source._recordSet.GeometryType;
			var importables = ExpandGeometry(geometry, geometryType).ToList();
			var metadataRaw = GetGnssMetadataRawJson();
			// GNSS metadata is attached only when exactly one geometry results. Multi-part
			// features lose it.
			if (importables.Count == 1 && !string.IsNullOrEmpty(metadataRaw))
			{
				var first = importables[0];
				importables[0] = new ImportablePartialGeometry(first.GeometryType, first.GeoJson, first.Bounds, metadataRaw);
			}

			return importables.ToAsyncEnumerable();
		}

		/// <summary>
		/// Returns the first GNSS-named property whose value is an object or array, as compact
		/// JSON. Scalar values under those names are ignored.
		/// </summary>
		private string? GetGnssMetadataRawJson()
		{
			foreach (var property in _properties.Properties())
			{
				if (GnssMetadataPropertyNames.Contains(property.Name, StringComparer.OrdinalIgnoreCase) &&
					(property.Value.Type == JTokenType.Object || property.Value.Type == JTokenType.Array))
				{
					return property.Value.ToString(Newtonsoft.Json.Formatting.None);
				}
			}

			return null;
		}

		public override Task<StyleMetaData?> GetStyle()
		{
			return Task.FromResult<StyleMetaData?>(null);
		}

		/// <summary>
		/// A MultiPolygon with 3 parts yields 3 Polygon entries. Collections recurse, using each
		/// child's guessed type. Single geometries are kept with baseType.
		/// </summary>
		private IEnumerable<ImportableGeometry> ExpandGeometry(Geometry geometry, GeoSpatialValueTypes baseType)
		{
			switch (geometry)
			{
				case MultiPoint multiPoint:
					foreach (var child in multiPoint.Geometries)
					{
						yield return BuildImportableGeometry(child, GeoSpatialValueTypes.Point);
					}
					break;
				case MultiLineString multiLine:
					foreach (var child in multiLine.Geometries)
					{
						yield return BuildImportableGeometry(child, GeoSpatialValueTypes.Line);
					}
					break;
				case MultiPolygon multiPolygon:
					foreach (var child in multiPolygon.Geometries)
					{
						yield return BuildImportableGeometry(child, GeoSpatialValueTypes.Polygon);
					}
					break;
				case GeometryCollection collection:
					foreach (var child in collection.Geometries)
					{
						var childType = GuessBaseType(child);
						foreach (var nested in ExpandGeometry(child, childType))
						{
							yield return nested;
						}
					}
					break;
				default:
					yield return BuildImportableGeometry(geometry, baseType);
					break;
			}
		}

		/// <summary>
		/// A collection nested inside a collection maps to MultiGeometry, but ExpandGeometry still
		/// recurses into it.
		/// </summary>
		private static GeoSpatialValueTypes GuessBaseType(Geometry geometry)
		{
			return geometry switch
			{
				Point or MultiPoint => GeoSpatialValueTypes.Point,
				LineString or MultiLineString => GeoSpatialValueTypes.Line,
				Polygon or MultiPolygon => GeoSpatialValueTypes.Polygon,
				_ => GeoSpatialValueTypes.MultiGeometry
			};
		}

		private static ImportableGeometry BuildImportableGeometry(Geometry geometry, GeoSpatialValueTypes geometryType)
		{
			var geoJson = GeoJson.ToGeoJson(geometry);
			var envelope = geometry.EnvelopeInternal;
			// Passes min Y, min X, max Y, max X in that order. A null envelope gives an all-zero
			// box.
			var bounds = envelope is { IsNull: false }
				? new GeographicBoundingBox(envelope.MinY, envelope.MinX, envelope.MaxY, envelope.MaxX)
				: new GeographicBoundingBox(0, 0, 0, 0);
			return new ImportableGeometry(geometryType, geoJson, bounds);
		}

		/// <summary>
		/// The name and id fields come from the descriptor rather than from properties. Reading the
		/// name field therefore returns the computed record name. Other names are matched ignoring
		/// case.
		/// </summary>
		private JToken? GetFieldToken(string name)
		{
			if (ImportableField.NameField.MatchesName(name))
			{
				return new JValue(Descriptor.Name);
			}

			if (ImportableField.IdField.MatchesName(name))
			{
				return new JValue(Descriptor.Id);
			}

			return _properties
				.Property(name, StringComparison.OrdinalIgnoreCase)
				?.Value;
		}

		private string? GetFieldValue(string name)
		{
			var token = GetFieldToken(name);
			if (token == null || token.Type == JTokenType.Null)
			{
				return null;
			}

			return token.Type switch
			{
				JTokenType.Object or JTokenType.Array => token.ToString(Newtonsoft.Json.Formatting.None),
				_ => token.Value<string>(),
			};
		}

		private static string? ExtractDisplayName(JObject properties)
		{
			// A "name" property wins over the reserved name field's own name. Null or empty values
			// return null, so the caller falls back to the id.
			var nameProp = properties.Property("name", StringComparison.OrdinalIgnoreCase)
				?? properties.Property(ImportableField.NameField.Name, StringComparison.OrdinalIgnoreCase);
			if (nameProp?.Value == null || nameProp.Value.Type == JTokenType.Null)
			{
				return null;
			}

			var value = nameProp.Value.Value<string>();
			if (!string.IsNullOrEmpty(value))
			{
				return value;
			}

			return null;
		}

		private readonly JObject _feature;
		private readonly JObject _properties;
		private readonly int _rowNumber;
		private readonly GeoJsonImportableSource _source;
	}

	/// <summary>
	/// Matching ignores case everywhere, so the first two entries match the same property names.
	/// </summary>
	private static readonly string[] GnssMetadataPropertyNames = ["gnssMetadata", "gnssMetaData", "gnss"];
	private readonly AsyncLazy<IReadOnlyList<ImportableField>> _fields;
	private readonly bool _isAutoImport;
	private readonly RecordSet _recordSet;
	private readonly Lazy<StyleMetaData> _style;
	private readonly IReadOnlyList<string> _deferredWarnings;

	/// <summary>
	/// Only string-like token types can count as empty. A whitespace-only value such as "  "
	/// returns true and is treated as missing.
	/// </summary>
	private static bool IsEffectivelyEmptyString(JToken token, out string? textValue)
	{
		textValue = null;

		switch (token.Type)
		{
			case JTokenType.String:
			case JTokenType.TimeSpan:
			case JTokenType.Uri:
			case JTokenType.Guid:
				textValue = token.Value<string>();
				return string.IsNullOrWhiteSpace(textValue);
			default:
				return false;
		}
	}

}
