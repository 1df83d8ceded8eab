/*
 * Turns one KML record set of placemarks into an importable source whose fields, records, style
 * and geometry feed the import pipeline. The constructor works out a display name and sets up two
 * lazy values: the field list, built once on the thread pool, and the layer style. Fields come
 * from the KML schema if there is one, plus every untyped Data entry found on any placemark. Each
 * placemark becomes a nested record that reads values by field name and converts KML geometry into
 * NetTopologySuite shapes. Those shapes are transformed through the source's spatial services when
 * present, then emitted as GeoJSON with a bounding box.
 */
using Microsoft.Extensions.Logging;
using DotNext.Threading;
using Newtonsoft.Json;
using SharpKml;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Dom.GX;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Gis;
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Gis.Positioning;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Mvvm;
using Geometry = NetTopologySuite.Geometries.Geometry;
using LinearRing = NetTopologySuite.Geometries.LinearRing;
using LineString = SharpKml.Dom.LineString;
using Point = SharpKml.Dom.Point;
using Polygon = SharpKml.Dom.Polygon;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Import source for one record set. Placemark order, count and styles all come from the record set
/// and the style tree given to the constructor.
/// </summary>
public class KmlPlacemarksImportableSource : ImportableSource
{
    /// <summary>
    /// Built at most once. The first GetFields call starts FindFields on the thread pool, and later
    /// calls await the same result.
    /// </summary>
    private readonly AsyncLazy<IReadOnlyList<ImportableField>> _fields;
	private readonly KmlImportableSourceProvider.RecordSet _recordSet;
    private readonly Schema? _schema;
    /// <summary>
    /// Layer style, resolved on first GetStyle call and then reused.
    /// </summary>
    private readonly Lazy<StyleMetaData?> _style;
    /// <summary>
    /// May be null. Records then report no style.
    /// </summary>
    private readonly KmlImportableSourceProvider.KmlStyleTree? _styles;
    
    internal KmlPlacemarksImportableSource(
        KmlImportableSourceProvider.RecordSet recordSet,
        Schema? schema,
        KmlImportableSourceProvider.KmlStyleTree? styles,
        ILogger logger) : base(logger)
    {
        // Only the record set is required. A null schema means schemaless fields, and null styles
        // mean a generated default style.
        _recordSet = recordSet ?? throw new ArgumentNullException(nameof(recordSet));
        _schema = schema;
        _styles = styles;
        
        _fields = new AsyncLazy<IReadOnlyList<ImportableField>>(_ =>
        {
            return Task.Run(FindFields);
        });
        
        _style = new(() =>
        {
            // Looks up a style for the whole record set by its geometry type. A null result falls
            // through to a random-colour default.
            var style = styles?.GetStyleMetaData(recordSet, recordSet.GeometryType);
            if (style == null)
            {
                // The same random colour is used for both fill and stroke, so fill and outline
                // match.
                var color = SelectableColors.GetRandomColor().HexColor;
                style = new StyleMetaData(
                    (int)AppIcon.Map,
                    color)
                {
                    Stroke = color
                };
            }
            
            // if the first placemark is a track, it should look like a track
            if(_recordSet.Placemarks.FirstOrDefault()?.Geometry is SharpKml.Dom.GX.Track)
                style = style with { Icon = (int)AppIcon.TrackCircle };// replace it
            else if (_recordSet.GeometryType.HasValue)
                style = style with { Icon = (int)_recordSet.GeometryType.Value switch
                {
                    (int)GeoSpatialValueTypes.Point => (int)AppIcon.Placemark,
                    (int)GeoSpatialValueTypes.Line => (int)AppIcon.Line,
                    (int)GeoSpatialValueTypes.Polygon => (int)AppIcon.Polygon,
                    _ => (int)AppIcon.Map 
                } };
            
            // The icon always ends up replaced: a track icon if the first placemark is a gx:Track,
            // otherwise one matched to the geometry type. With no geometry type, the style's own
            // icon is kept.
            return style;
        });
        
        string? displayName;
        // A display name is only derived when the name equals the id and a schema id exists. In
        // every other case it stays null and the descriptor falls back to the raw name.
        if (recordSet.Name == recordSet.Id && recordSet.SchemaId != null)
        {
            // the name is the same as the id and the id is the Schema ID
            // we will use the schema name as the display name
            if (recordSet.Name?.Contains(recordSet.SchemaId) is true)
            {
                // At many organizations, KML files are exported from ESRI. When they are, the name of the file
                // is displayed as the chosen "Name" and the Folder is made to match the geometry type
                if (recordSet.Parent != null &&
                    string.Equals(recordSet.Parent?.Name, recordSet.GeometryType.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    // detected a parent feature that is labeled the same as this geometry type
                    displayName = recordSet.Parent?.Name;
                }
                else
                {
                    // Given a choice, we want to default the display to the Schema name Folder name
                    displayName = schema?.Name ?? (recordSet.Parent?.Name + " " + recordSet.GeometryType.ToString()).Trim();
                }

                // Example: no schema, no parent and no geometry type give ("" + " " + "").Trim() =
                // "", so the file's own name is used.
                if (string.IsNullOrWhiteSpace(displayName))
                    displayName = recordSet.Name; // if we still don't have a display name, use the name we found in the file, this will typically be the "file name"
            }
            else
            {
                displayName = null;
            }
        }
        else 
            displayName = null;

        // descriptor
        Descriptor = new(
            recordSet.Id, 
            recordSet.Name, 
            "Imported from " + recordSet.Source,
            displayName);
    }

    /// <summary>
    /// Set once in the constructor from the record set id, name, "Imported from" source text and
    /// the derived display name.
    /// </summary>
    public override ImportableSourceDescriptor Descriptor { get; }
    
    /// <summary>
    /// Placemark coordinates are read as longitude/latitude, and the user cannot pick another
    /// spatial reference for this source.
    /// </summary>
    public override SpatialReferenceConfigurability SpatialReferenceConfigurability => 
        SpatialReferenceConfigurability.Fixed;

	public override async Task<IReadOnlyList<ImportableField>> GetFields()
    {
	    // Cancellation is not passed through, so a caller waits for the field scan to finish.
	    return await _fields.WithCancellation(CancellationToken.None);
	}
	
	public override Task<IReadOnlyDictionary<string, object?>> GetMetadata()
    {
		// KML record sets carry no source-level metadata here, so an empty dictionary is returned.
		return Task.FromResult(
			(IReadOnlyDictionary<string, object?>)ImmutableDictionary<string, object?>.Empty);
	}

	public override IAsyncEnumerable<IImportableRecord> GetRecords()
	{
		// The styles are passed on with the null-forgiving operator, and the record reports no
		// style when they are null.
		return _recordSet.Placemarks
			.Select(p => new PlacemarkImportableRecord(this, p, _recordSet, _styles!) as IImportableRecord)
			.ToAsyncEnumerable();
	}

	public override Task<int> GetRecordCount()
	{
		// The count is the placemark list size, even though some placemarks may later yield no
		// geometry.
		return Task.FromResult(_recordSet.Placemarks.Count);
	}

	public override Task<StyleMetaData?> GetStyle()
	{
		// Forces the lazy style on first call, including the random colour choice, which is then
		// fixed for the life of this source.
		return Task.FromResult(_style.Value);
	}

	public override Task<ImportableSourceValidationError?> ValidateSource()
	{
		// No source-level checks are done. Bad values surface later as ImportException from the
		// record getters.
		return Task.FromResult(null as ImportableSourceValidationError);
	}
	

	/// <summary>
	/// Builds the ordered field list: built-in fields first, then schema fields, then schemaless
	/// Data fields, then the geometry field.
	/// </summary>
	private IReadOnlyList<ImportableField> FindFields()
	{
		List<ImportableField> fields;
        if (_schema is not null)
        {
            // With a schema, no Id field is offered. Name, Description and Folder always lead the
            // list.
            fields = new List<ImportableField> { ImportableField.NameField,
                ImportableField.DescriptionField,
                ImportableRelationshipField.FolderRelationshipField
            };

            // Schema fields that collide with a built-in name are skipped. The reserved name is
            // prefixed with the schema id or name, e.g. schema "Parcels" field "Owner" gives
            // "Parcels_Owner". Fields whose display name comes out empty are dropped.
            fields.AddRange(_schema.Fields
                .Where(f => !ImportableField.MatchesAnyName(f.Name, ImportableField.NameField, ImportableField.DescriptionField, ImportableRelationshipField.FolderRelationshipField))
                .Select(f => new ImportableField(GetFieldDisplayName(f), _schema.GetIdOrName() + "_" + f.Name, f.GetDataType()))
                .Where(f => !string.IsNullOrEmpty(f.Name) && !string.IsNullOrEmpty(f.ReservedName)));
        }
        else
        {
            fields = new List<ImportableField>
            {
                // schemaless
                ImportableField.NameField,
                ImportableField.IdField,
                ImportableField.DescriptionField,
                ImportableRelationshipField.FolderRelationshipField
            };
        }

        // generate additional fields for schemaless fields
        var comparer = EqualityComparer.Create<(string field, string displayName)>((a, b) => string.Equals(a.field, b.field, StringComparison.OrdinalIgnoreCase));
        // Scans every placemark's Data entries with HTML stripped from name and display name.
        // Empty names and reserved built-in or generated names are skipped, and repeats are merged
        // by the comparer, which compares names ignoring case.
        var schemalessFields = _recordSet.Placemarks
            .SelectMany(p => p.ExtendedData?.Data?.Select(d => (
                field: SharpKml.KmlExtensions.StripHtml(d.Name), // fix up the html ones that somehow ended up in the file
                displayName: SharpKml.KmlExtensions.StripHtml(d.DisplayName))) ?? Array.Empty<(string field, string displayName)>()) 
            .Where(f => !string.IsNullOrEmpty(f.field))
            .Where(f => !ImportableField.MatchesAnyName(
                f.field,
                ImportableField.NameField,
                ImportableField.IdField,
                ImportableField.DescriptionField,
                ImportableRelationshipField.FolderRelationshipField,
                ImportableField.GeneratedId,
                ImportableField.GeneratedName))
            .Distinct(comparer);
        // Schemaless fields are always typed as strings. The display name falls back to the raw
        // name, e.g. Data "owner" with no display name gives field "owner" and reserved name
        // "Schemaless_owner".
        fields.AddRange(schemalessFields.Select(ef => 
            new ImportableField(
                !string.IsNullOrEmpty(ef.displayName) 
                    ? ef.displayName 
                    : ef.field, 
                "Schemaless_" + ef.field, 
                DataType.String)));

        // geometry field added last
        if (_recordSet.GeometryType.HasValue)
        {
            // Only added when the record set has a single geometry type. Record sets without one
            // expose no geometry field.
            fields.Add(ImportableField.ForGeometry((GeoSpatialValueTypes)_recordSet.GeometryType));
        }


        return fields;
	}

    /// <summary>
    /// Prefers the HTML-stripped display name and falls back to the stripped field name. The result
    /// can still be null or empty, and FindFields filters that case out.
    /// </summary>
    internal static string? GetFieldDisplayName(SimpleField simpleField)
    {
        string? name = null;
        if (!string.IsNullOrEmpty(simpleField.DisplayName))
            name = SharpKml.KmlExtensions.StripHtml(simpleField.DisplayName);

        if(string.IsNullOrEmpty(name))
            name = SharpKml.KmlExtensions.StripHtml(simpleField.Name);
        return name;
    }
    
	/// <summary>
	/// One placemark as an import record. Each getter looks up the raw string via GetFieldValue and
	/// then parses it into the requested type.
	/// </summary>
	private sealed class PlacemarkImportableRecord : ParsedFieldImportableRecord
	{
		private readonly IReadOnlyCollection<SharpKml.Dom.Data> _data;
		/// <summary>
		/// Geometry type details computed once from the placemark geometry. Null means GetGeometry
		/// yields nothing.
		/// </summary>
		private readonly (GeoSpatialValueTypes Type, bool TrueRectangle)? _geometryInfo;
		/// <summary>
		/// The owning record set. Its parent supplies the Folder relationship value.
		/// </summary>
		private readonly KmlImportableSourceProvider.RecordSet? _parent;
		private readonly Placemark _placemark;
		/// <summary>
		/// All SimpleData entries from every SchemaData block on the placemark, flattened in
		/// document order.
		/// </summary>
		private readonly IEnumerable<SimpleData> _simpleData;
		private readonly KmlPlacemarksImportableSource _source;
		private readonly KmlImportableSourceProvider.KmlStyleTree _styles;

		public PlacemarkImportableRecord(KmlPlacemarksImportableSource source, Placemark placemark, KmlImportableSourceProvider.RecordSet? parent, KmlImportableSourceProvider.KmlStyleTree styles)
		{
		    _source = source;
		    _placemark = placemark ?? throw new ArgumentNullException(nameof(placemark));
		    // The parent is required at runtime even though the field is declared nullable.
		    _parent = parent ?? throw new ArgumentNullException(nameof(parent));
		    _styles = styles;
		    _simpleData = placemark.ExtendedData?.SchemaData?.SelectMany(sd => sd.SimpleData) ?? Array.Empty<SimpleData>();
		    _data = placemark.ExtendedData?.Data ?? Array.Empty<SharpKml.Dom.Data>();
		    // Taken once here, so later changes to the placemark geometry do not change the
		    // reported type.
		    _geometryInfo = placemark.Geometry.GetGeometryDetails();

		    // Id, name and timestamp come from the placemark, and the record is linked to the
		    // source descriptor.
		    Descriptor = new ImportableRecordDescriptor(
		        placemark.GetId(),
		        placemark.GetName(),
		        placemark.GetTimestamp(),
		        source.Descriptor);
		}
		
		public override ImportableRecordDescriptor Descriptor { get; }
		
		public override IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name)
		{
			var strVal = GetFieldValue(name);
			// Always yields exactly one value, possibly null, with the raw text kept alongside the
			// parsed value.
			return AsyncEnumerable.ToAsyncEnumerable([new ParsedFieldValue<string>(strVal, strVal)]);
		}

		public override IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name)
		{
			var strVal = GetFieldValue(name);
			if (string.IsNullOrEmpty(strVal)) 
				return AsyncEnumerable.ToAsyncEnumerable(Array.Empty<ParsedFieldValue<long>>());
			
			// An empty value gives no result, while a non-numeric value fails the record. Decimals
			// are parsed the same way, with the invariant culture's format.
			if (!long.TryParse(strVal, out var val))
				throw new ImportException("The value was not a number");
			
			// Example: "42" yields value 42 with raw text "42".
			return AsyncEnumerable.ToAsyncEnumerable([new ParsedFieldValue<long>(val, strVal)]);
		}

		public override IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name)
		{
			var strVal = GetFieldValue(name);
			if (string.IsNullOrEmpty(strVal)) 
				return AsyncEnumerable.ToAsyncEnumerable(Array.Empty<ParsedFieldValue<double>>());
			
			// Float plus thousands separators in the invariant culture, e.g. "1,234.5" parses as
			// 1234.5.
			if (!double.TryParse(strVal, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var val))
			{
				// Logged before throwing so the offending value and field name are recorded even
				// if the caller discards the exception.
				_source.Logger.LogWarning("The value '{0}' for field '{1}' was not a decimal", strVal, name);
				throw new ImportException($"The value '{strVal}' for field '{name}' was not a decimal");
			}
			
			return AsyncEnumerable.ToAsyncEnumerable([new ParsedFieldValue<double>(val, strVal)]);
		}

		/// <summary>
		/// Unlike the other getters, this returns a single nullable value, and null means the field
		/// is empty or missing.
		/// </summary>
		public override Task<ParsedFieldValue<bool>?> GetBoolean(string name)
		{
			var strVal = GetFieldValue(name);
			if (string.IsNullOrEmpty(strVal)) 
				return Task.FromResult<ParsedFieldValue<bool>?>(null);
			
			if (!ParsedFieldValue.TryParseBool(strVal, out var val))
				throw new ImportException("The value was not a boolean");
			
			return Task.FromResult(val);
		}

		/// <summary>
		/// The timestamp field is served from the descriptor, not from the placemark's data. Other
		/// names go through the generic lookup.
		/// </summary>
		public override IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name)
		{
			if (ImportableField.TimestampField.Name.EqualsIgnoreCase(name))
			{
				// timestamp is a special case
				if (Descriptor.TimeStamp.HasValue)
				{
					// No raw text exists for the descriptor timestamp, so the source string is
					// null.
					return AsyncEnumerable.ToAsyncEnumerable([new ParsedFieldValue<DateTime>(Descriptor.TimeStamp.Value, null)]);
				}

				return AsyncEnumerable.ToAsyncEnumerable(Array.Empty<ParsedFieldValue<DateTime>>());
			}
			
			var strVal = GetFieldValue(name);
			if (string.IsNullOrEmpty(strVal)) 
				return AsyncEnumerable.ToAsyncEnumerable(Array.Empty<ParsedFieldValue<DateTime>>());
			
			// Parsed with DateTime.TryParse's default culture handling, and an unparseable value
			// fails the record.
			if (!DateTime.TryParse(strVal, out var val))
				throw new ImportException("The value was not a date/time");

			return AsyncEnumerable.ToAsyncEnumerable([new ParsedFieldValue<DateTime>(val, strVal)]);
		}

		/// <summary>
		/// The name argument is ignored: a placemark has one geometry, and a MultipleGeometry
		/// yields one entry per supported part.
		/// </summary>
		public override IAsyncEnumerable<ImportableGeometry> GetGeometry(string name)
		{
			if (_geometryInfo == null || _placemark.Geometry == null)
			{
				return AsyncEnumerable.ToAsyncEnumerable(Array.Empty<ImportableGeometry>());
			}

			ImportableGeometry? geometry;
			switch (_placemark.Geometry)
			{
				case Track track:
					geometry = GetGeometryForTrack(track);
					break;
				case LineString lineString:
					geometry = GetGeometryForLineString(lineString);
					break;
				case MultipleGeometry multipleGeometry:
					// Returned directly because the multi-part reader yields its own sequence.
					return GetGeometryFromMultipleGeometry(multipleGeometry);
				case Point point:
					geometry = GetGeometryForPoint(point);
					break;
				case Polygon polygon:
					geometry = GetGeometryForPolygon(polygon);
					break;
                default:
                    // An unsupported top-level geometry fails the record. Inside a
                    // MultipleGeometry the same case only warns and skips that part.
                    throw new ImportException(
                        $"Unsupported geometry detected. {_placemark.Geometry?.GetType()} is not supported");
			}

            // Helpers return null for empty lines or polygons without an outer ring, and such a
            // record then has no geometry.
            if (geometry == null)
                return AsyncEnumerable.ToAsyncEnumerable(Array.Empty<ImportableGeometry>());


		    return AsyncEnumerable.ToAsyncEnumerable([geometry]);
		}
		
		/// <summary>
		/// Resolved per placemark with the parent record set and the cached geometry type. When no
		/// style tree is held the result is null.
		/// </summary>
		public override Task<StyleMetaData?> GetStyle() => 
			Task.FromResult(_styles?.GetStyleMetaData(_placemark, _parent, _geometryInfo?.Type));

		/// <summary>
		/// Flattens all collections and takes the min and max latitude and longitude. Empty input
		/// makes Max throw InvalidOperationException.
		/// </summary>
		private static GeographicBoundingBox GetBoundingBox(params CoordinateCollection[] points)
		{
			var coords = points.SelectMany(p => p).ToList();

			double maxY = coords.Max(m => m.Latitude);
			double minY = coords.Min(m => m.Latitude);

			double maxX = coords.Max(m => m.Longitude);
			double minX = coords.Min(m => m.Longitude);

			return new GeographicBoundingBox(minY, minX, maxY, maxX);
		}

		/// <summary>
		/// Reprojects coordinates in place. With no spatial services the geometry stays in its KML
		/// coordinates.
		/// </summary>
		private void TransformGeometry(Geometry geometry)
		{
            var spatialServices = _source.SpatialServices;
			if(spatialServices is null)
				return;
		    
            // Distinct compares coordinates by value, so a position that appears more than once is
            // transformed only once.
            foreach (var Coordinate in geometry.Coordinates
                .Distinct()) // for some reason IsClosed is not returning true for some
            {
                var (x, y) = spatialServices.Transform(Coordinate.X, Coordinate.Y);
                Coordinate.X = x;
                Coordinate.Y = y;
            }
		}

		/// <summary>
		/// KML gives longitude and latitude, mapped to X and Y. Altitude, when present, becomes Z.
		/// </summary>
		private ImportableGeometry GetGeometryForPoint(Point point)
		{
            var c = point.Coordinate.Altitude.HasValue 
                ? new CoordinateZ(point.Coordinate.Longitude, point.Coordinate.Latitude, point.Coordinate.Altitude.Value)
                : new Coordinate(point.Coordinate.Longitude, point.Coordinate.Latitude);
			var p = new NetTopologySuite.Geometries.Point(c);
            TransformGeometry(p);
            // A point's bounding box has zero area, built from the transformed coordinates.
            var bb = new GeographicBoundingBox(p.Y, p.X, p.Y, p.X);
			return new ImportableGeometry(GeoSpatialValueTypes.Point, GeoJson.ToGeoJson(p), bb);
		}
		
		/// <summary>
		/// Resolution order: Name, Id, Folder, Description, then SimpleData, then Data, with names
		/// matched ignoring case.
		/// </summary>
		private string? GetFieldValue(string name)
		{
			if (ImportableField.NameField.Name.EqualsIgnoreCase(name))
				return Descriptor.Name;
		
			// An Id request with a blank placemark id is not answered here and falls through to
			// the data lookups.
			if (ImportableField.IdField.Name.EqualsIgnoreCase(name) && !string.IsNullOrWhiteSpace(_placemark.Id))
				return _placemark.Id;
		
			if (ImportableRelationshipField.FolderRelationshipField.Name.EqualsIgnoreCase(name))
				return _parent?.Parent?.GetId();
		
			if (ImportableField.DescriptionField.Name.EqualsIgnoreCase(name))
			{
				var description = _placemark.Description?.Text ?? string.Empty;
				if (!string.IsNullOrWhiteSpace(description))
				{
					// The check is case-sensitive, so only "<html" or "<body" in lower case
					// triggers stripping.
					if (!description.Contains("<html") && !description.Contains("<body"))
						return description;

					_source.Warn("The description contains html which will be stripped for final import");
					return description.StripHtml();
				}
			}
		
			// SimpleData wins over Data. An empty SimpleData text still falls through to Data.
			var val = _simpleData.FirstOrDefault(sd => name.EqualsIgnoreCase(sd.Name))?.Text;
			if (!string.IsNullOrEmpty(val))
				return val;

		
			// check data
			return _data.FirstOrDefault(d => name.EqualsIgnoreCase(d.Name))?.Value;
		}

		/// <summary>
		/// Returns null and warns for a missing or empty line, so the record yields no geometry.
		/// </summary>
		private ImportableGeometry? GetGeometryForLineString(LineString? lineString)
		{
			if (lineString == null || lineString.Coordinates.Count == 0)
			{
				_source.Warn("Line with no coordinates was ignored");
				return null;
			}
			
			// We have seen lines that are not closeable where original source provided 1 coordinate, NetTopologySuite needs at least 2
			if (lineString.Coordinates.Count < 2)
			{
				_source.Warn("Line with 1 coordinate fixed by duplicating first coordinate");
				// This changes the placemark's own coordinate collection. Example: one point (10,
				// 20) becomes (10, 20), (10, 20).
				lineString.Coordinates.Add(lineString.Coordinates.First());
			}
			
			var geometry = lineString.Coordinates.ToLineString();
			TransformGeometry(geometry);
			var geoJson = GeoJson.ToGeoJson(geometry);
			var envelope = geometry.EnvelopeInternal;

			// The bounding box comes from the envelope after transformation, so it is in the
			// output coordinate system.
			return new ImportableGeometry(GeoSpatialValueTypes.Line, geoJson, new GeographicBoundingBox(envelope.MinY, envelope.MinX, envelope.MaxY, envelope.MaxX));
		}

		/// <summary>
		/// Builds a polygon from the outer ring and any usable inner rings. It warns rather than
		/// throws for rings it has to repair.
		/// </summary>
		private ImportableGeometry? GetGeometryForPolygon(Polygon polygon)
		{
			if(polygon.OuterBoundary?.LinearRing?.Coordinates == null)
				return null;
			
			var boundary = polygon.OuterBoundary.LinearRing;
			var outerBoundary = boundary.Coordinates.ToLineString();
			if (outerBoundary == null)
			{				
				_source.Warn("The polygon outer boundary is not a valid geometry");
				return null;
			}
			
			// A NetTopologySuite linear ring needs at least four coordinates, so the first point
			// is repeated until there are more than three. Example: open triangle A, B, C becomes
			// A, B, C, A.
			while (outerBoundary.Coordinates?.Length <= 3)
			{
				_source.Warn($"Polygon with starting point {outerBoundary.Coordinates[0].Y}, {outerBoundary.Coordinates[0].X} did not have enough points to be considered valid");
                var outerCoordinates = outerBoundary.Coordinates.ToList();
                outerCoordinates.Add(outerCoordinates.First());
                outerBoundary = new NetTopologySuite.Geometries.LineString(outerCoordinates.ToArray());
			};
			
			// After padding, a ring that still does not end where it starts gets its first point
			// appended.
			if (!outerBoundary.IsClosed  && outerBoundary.Coordinates != null)
			{
                _source.Warn($"Polygon with starting point {outerBoundary.Coordinates[0].Y}, {outerBoundary.Coordinates[0].X} is not closed. The geometry has been modified to be a closed polygon");
				outerBoundary = new NetTopologySuite.Geometries.LineString(outerBoundary.Coordinates.Append(outerBoundary.Coordinates.First()).ToArray());
			}
			
			var innerBoundaries = new List<NetTopologySuite.Geometries.LineString>();
			if (polygon.InnerBoundary != null)
			{
				foreach (var ib in polygon.InnerBoundary)
				{
					var innerLine = ib.LinearRing.Coordinates.ToLineString();
					if (innerLine == null) 
						continue; // bad geometry, skip
					
					// Inner rings are not padded like the outer ring. Three or fewer points drop
					// the hole with a warning.
					if (innerLine.Coordinates is { Length: > 0 })
					{
						if (innerLine.Coordinates.Length <= 3)
						{
							_source.Warn($"Polygon inner boundary with starting point {innerLine.Coordinates[0].Y} ,  {innerLine.Coordinates[0].X} is not well formed and was ignored");
							continue;
						}

						if (!innerLine.IsClosed)
						{
							_source.Warn($"Polygon inner boundary with starting point {innerLine.Coordinates[0].Y} ,  {innerLine.Coordinates[0].X} is not closed. The geometry has been modified to be a closed polygon");
							innerLine = new NetTopologySuite.Geometries.LineString(innerLine.Coordinates.Append(innerLine.Coordinates.First()).ToArray());
						}

						innerBoundaries.Add(innerLine);
					}
				}
			}
			
			// Rings are wrapped into LinearRing only after closing, because LinearRing rejects
			// open coordinate lists.
			var shp = new NetTopologySuite.Geometries.Polygon(
				new LinearRing(outerBoundary.Coordinates),
				innerBoundaries.Select(l => new LinearRing(l.Coordinates)).ToArray());

            // Transformed after assembly, so outer and inner rings are reprojected together.
            TransformGeometry(shp);

            var geoJson = GeoJson.ToGeoJson(shp);
            var envelope = shp.EnvelopeInternal;
			return new ImportableGeometry(GeoSpatialValueTypes.Polygon, geoJson, new GeographicBoundingBox(envelope.MinY, envelope.MinX, envelope.MaxY, envelope.MaxX));
		}

		/// <summary>
		/// Produces a line for display plus a JSON list of timed positions with headings for the
		/// track detail.
		/// </summary>
		private ImportableGeometry GetGeometryForTrack(Track track)
		{
			var coords = track.Coordinates.ToList();
			var dates = track.When.ToList();
			var angles = track.Angles.ToList();
			var spatialServices = _source.SpatialServices;
			
			var gcPoints = new GnssPosition[coords.Count];

			// calculate the bounding box
			var south = 180d;
			var west = 180d;
			var north = -180d;
			var east = -180d;

			// The box starts inverted (south and west 180, north and east -180), so the first
			// point sets it. With no coordinates those start values are kept.
			for (var i = 0; i < coords.Count; i++)
			{
				var coord = coords[i];
				// A missing timestamp is filled with the local time now, and a missing angle with
				// a default Angle.
				var dtm = dates.Count > i ? dates[i] : DateTime.Now;
				var hd = angles.Count > i ? angles[i] : new Angle();

				// Missing altitude becomes NaN rather than zero.
				var p = new GnssPosition(dtm, coord.Latitude, coord.Longitude, coord.Altitude ?? double.NaN)
				{
					TrueHeading = hd.Heading
				};
				// Each position is transformed before it is stored and before it widens the
				// bounding box.
				spatialServices?.Transform(p);
				gcPoints[i] = p;

				south = Math.Min(south, p.Latitude);
				west = Math.Min(west, p.Longitude);
				north = Math.Max(north, p.Latitude);
				east = Math.Max(east, p.Longitude);
			}

			// The line is rebuilt from the raw track coordinates and transformed separately from
			// the GNSS positions above.
			var coordinates = new CoordinateCollection(track.Coordinates);
			var geometry = coordinates.ToLineString()!;
            TransformGeometry(geometry);
            // The serialized positions go into the partial geometry. The box is the one computed
            // from the transformed positions, not the line's envelope.
            return new ImportablePartialGeometry(
				GeoSpatialValueTypes.Line,
				GeoJson.ToGeoJson(geometry),
				new GeographicBoundingBox(south, west, north, east),
				JsonConvert.SerializeObject(gcPoints));
		}

		/// <summary>
		/// Yields one geometry per supported child in order. A null collection yields nothing.
		/// </summary>
		private async IAsyncEnumerable<ImportableGeometry> GetGeometryFromMultipleGeometry(MultipleGeometry? multipleGeometry)
		{
			if (multipleGeometry?.Geometry != null)
			{
				foreach (var geometry in multipleGeometry.Geometry)
				{
					ImportableGeometry? geo;
					switch (geometry)
					{
						case Track track:
							geo = GetGeometryForTrack(track);
							break;
						case LineString lineString:
							geo = GetGeometryForLineString(lineString);
							break;
						case Point point:
							geo = GetGeometryForPoint(point);
							break;
						case Polygon polygon:
							geo = GetGeometryForPolygon(polygon);
							break;
                        // Unsupported children, including nested MultipleGeometry, are warned
                        // about and skipped, so the rest still import.
                        default:
                            _source.Warn($"KML geometry type {geometry.GetType().Name} is not supported");
                            continue;
					}

                    // Children that their helper rejects, such as empty lines, are dropped
                    // silently here because the helper already warned.
                    if (geo != null)
                        yield return geo;
                }
			}
		}
	}
}
