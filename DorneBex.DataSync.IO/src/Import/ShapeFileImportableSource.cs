/*
 * Exposes a shapefile, meaning the .shp with its sibling .dbf and an optional .prj, as an
 * importable source. The constructor only reads the .prj text. The first OpenForRead call inspects
 * the file once to record the geometry kind, a default style, a column-name-to-ordinal map and the
 * source coordinate system. GetFields, GetRecordCount, GetStyle and GetRecords all go through
 * OpenForRead, so that shared state is empty until one of them has run. GetRecords streams rows
 * through RowEnumerator, whose records read from one shared reader and emit reprojected GeoJSON
 * geometries with bounding boxes.
 */
using TraitValueTypes = DorneBex.DataSync.Model.TraitValueTypes;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile;
using DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile.Dbase;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Gis.CoordinateSystems;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using ProjNet.CoordinateSystems;
using Info = ProjNet.CoordinateSystems.Info;

namespace DorneBex.DataSync.IO.Import;

public sealed class ShapeFileImportableSource : ImportableSource
{
	private readonly FilePath _filePath;
	private readonly ICoordinateSystemResolver _coordinateSystemResolver;
	private readonly ILogger _logger;
	/// <summary>
	/// Raw .prj text, or null when no .prj sits beside the shape file. An empty .prj gives an empty
	/// string, which SpatialReferenceConfigurability counts as Fixed but OpenForRead treats as
	/// missing.
	/// </summary>
	private readonly string _projection;
	/// <summary>
	/// This field and the two below are filled by the first verification in OpenForRead. Until then
	/// _ordinals is null, so GetOrdinal reports every column as absent, and _styleMetadata is null.
	/// </summary>
	private TraitValueTypes.GeoSpatialValueTypes _geometryValueType;
	private Dictionary<string, int> _ordinals;
	private StyleMetaData _styleMetadata;
	/// <summary>
	/// Set once the first OpenForRead has filled the fields above. It is set before the
	/// coordinate-system lookup, so an exception from that lookup does not make a later call verify
	/// again.
	/// </summary>
	private bool _verified;

	private ShapeFileImportableSource(FilePath filePath, ICoordinateSystemResolver coordinateSystemResolver,
		ISpatialReferenceServices spatialReferenceServices, ILogger logger)
		: base(spatialReferenceServices, logger)
	{
		_filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
		_coordinateSystemResolver = coordinateSystemResolver;
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));

		// Same folder and base name with a .prj extension. The text is kept verbatim here and only
		// parsed later by VerifyCoordinateReferenceSystem.
		var prjFile = _filePath.WithExtension("prj");
		if (prjFile.Exists)
		{
			var projection = File.ReadAllText(prjFile);
			_projection = projection;
		}

		Descriptor = new ImportableSourceDescriptor(_filePath.Name, _filePath.NameWithoutExtension,
			"Imported from " + _filePath.Name, null);
	}

	public override ImportableSourceDescriptor Descriptor { get; }

	public override SpatialReferenceConfigurability SpatialReferenceConfigurability
	{
		get
		{
			// A .prj file means the source CRS comes from the file. Without one the user has to
			// choose it.
			return _projection != null
				? SpatialReferenceConfigurability.Fixed
				: SpatialReferenceConfigurability.UserDefined;
		}
	}

	public static Task<ShapeFileImportableSource> Create(FilePath shapeFile,
		ICoordinateSystemResolver coordinateSystemResolver, ISpatialReferenceServices spatialReferenceServices,
		ILogger logger)
	{
		// Builds the instance synchronously and returns it as an already completed task. Nothing
		// but the .prj is read at this point.
		return Task.FromResult(
			new ShapeFileImportableSource(shapeFile, coordinateSystemResolver, spatialReferenceServices, logger));
	}

	/// <summary>
	/// Each Z, M and ZM variant folds into its base kind, and multipoints map to MultiGeometry. Any
	/// other header type, such as a null or multipatch shape, stops the import with an
	/// ImportException.
	/// </summary>
	private static TraitValueTypes.GeoSpatialValueTypes GetGeoSpatialValueType(ShapefileDataReader reader) =>
		reader.ShapeHeader.ShapeType switch
		{
			ShapeGeometryType.Point or ShapeGeometryType.PointZ or ShapeGeometryType.PointZM or ShapeGeometryType
				.PointM => TraitValueTypes.GeoSpatialValueTypes.Point,
			ShapeGeometryType.LineString or ShapeGeometryType.LineStringZ or ShapeGeometryType.LineStringZM
				or ShapeGeometryType.LineStringM => TraitValueTypes.GeoSpatialValueTypes.Line,
			ShapeGeometryType.Polygon or ShapeGeometryType.PolygonZM or ShapeGeometryType.PolygonZ
				or ShapeGeometryType.PolygonM => TraitValueTypes.GeoSpatialValueTypes.Polygon,
			ShapeGeometryType.MultiPoint or ShapeGeometryType.MultiPointZM or ShapeGeometryType.MultiPointZ
				or ShapeGeometryType.MultiPointM => TraitValueTypes.GeoSpatialValueTypes.MultiGeometry,
			_ => throw new ImportException($"The geometry type {reader.ShapeHeader.ShapeType} is not supported")
		};

	public override async Task<IReadOnlyList<ImportableField>> GetFields()
	{
		// Opening also runs the one-time verification that fills _ordinals and _geometryValueType,
		// which the code below reads. The reader is disposed when the method returns.
		using var reader = await OpenForRead().ConfigureAwait(false);

		var fields = new List<ImportableField>();
		foreach (var (name, ordinal) in _ordinals)
		{
			// Each type is read at that column's one-based ordinal, so a duplicate column that was
			// renamed keeps its own type.
			var type = reader.GetFieldType(ordinal);
			fields.Add(new ImportableField(name, name, ToDataType(type), null, string.Empty));
		}

		// The geometry field always comes after every attribute column.
		fields.Add(ImportableField.ForGeometry(_geometryValueType));

		return fields;
	}

	public override Task<IReadOnlyDictionary<string, object>> GetMetadata()
	{
		// The value is null when the shape file has no .prj.
		var result = new Dictionary<string, object> { { ".prj", _projection } };
		return Task.FromResult<IReadOnlyDictionary<string, object>>(result);
	}

	/// <summary>
	///     Count the total number of features in the file
	/// </summary>
	/// <returns>The total number of records expected from the file</returns>
	public override async Task<int> GetRecordCount()
	{
		using var reader = await OpenForRead().ConfigureAwait(false);
		// RowEnumerator reads exactly this many rows.
		return reader.RecordCount;
	}

	/// <summary>
	///     Returns an enumerator that iterates through the importable records
	/// </summary>
	public override IAsyncEnumerable<IImportableRecord> GetRecords()
	{
		// No file is opened here. Each GetAsyncEnumerator call opens its own reader, so
		// enumerating twice reads the file twice.
		return new RowEnumerator(this, _logger);
	}

	public override async Task<StyleMetaData> GetStyle()
	{
		if (_styleMetadata != null)
		{
			return _styleMetadata;
		}

		//open the file so we can determine some of the metadata
		using var reader = await OpenForRead().ConfigureAwait(false);

		// After the first verification this holds the geometry kind's default icon and one random
		// color, and later calls return the cached value. The reader is opened only for that side
		// effect and is then disposed.
		return _styleMetadata;
	}

	private Dictionary<string, int> BuildOrdinalMap(DbaseFieldDescriptor[] fields)
	{
		// Shapefile (DBF) column names are stored as raw bytes, so an encoding mismatch (for example,
		// non-ASCII characters in a name that is really UTF-8 but gets decoded as single-byte Latin-1)
		// can cause two distinct columns to collapse onto the same name. Keep both columns importable by
		// appending a suffix to any later columns that would otherwise collide. Note that DBF names are
		// limited to 11 characters, so two legitimately distinct source names that are longer than that
		// may already collide here when the attribute table was created, in which case the later column
		// is renamed to stay distinct.
		var ordinals = new Dictionary<string, int>(fields.Length);
		// Worked example: columns NAME, NAME, NAME_2 become NAME→1, NAME_2→2, and then NAME_2_2→3,
		// because the third column's own name is already taken by the renamed second column.
		for (var index = 0; index < fields.Length; index++)
		{
			var originalName = fields[index].Name;
			var name = originalName;
			if (ordinals.ContainsKey(name))
			{
				// Numbering starts at 2 and counts up until it finds an unused name, so the first
				// occurrence always keeps its original name.
				var suffix = 2;
				do
				{
					name = $"{originalName}_{suffix++}";
				} while (ordinals.ContainsKey(name));

				Warn($"The column '{originalName}' appears more than once (DBF column names are limited to 11 characters, so " +
				     $"longer source names may have been truncated to the same value). It has been imported as '{name}' to " +
				     $"keep it distinct.");
			}

			// The ordinal is one-based because it includes the field in the attributes
			ordinals[name] = index + 1;
		}

		return ordinals;
	}

	private int GetOrdinal(string name)
	{
		// -1 is the absent marker. The record getters treat it exactly like a DBF null.
		if (_ordinals == null || !_ordinals.TryGetValue(name, out var ordinal))
		{
			return -1;
		}

		return ordinal;
	}

	public override Task<ImportableSourceValidationError> ValidateSource()
	{
		// Always reports no error. Problems only surface when the file is opened.
		return Task.FromResult<ImportableSourceValidationError>(null);
	}

	private async Task<ShapefileDataReader> OpenForRead()
	{
		if (!_filePath.Exists)
		{
			throw new FileNotFoundException("The shape file does not seem to exist", _filePath.FullPath);
		}

		// The reader is lazy so that a failure before it is needed leaves nothing to dispose. The
		// catch below disposes it only if it was created.
		var reader = new Lazy<ShapefileDataReader>(() =>
			Shapefile.CreateDataReader((string)_filePath.Parent.CombineWithFilePath(_filePath.NameWithoutExtension),
				NetTopologySuite.Geometries.GeometryFactory.Default));

		try
		{
			if (!_verified)
			{
				var requiresUserDefinedCrs = false;
				var createCoordinateTransformation = false;
				// A non-empty .prj is verified directly. A missing or empty one forces the
				// resolver path further down.
				if (!string.IsNullOrEmpty(_projection))
				{
					// Try to verify the coordinate reference system
					var validated = await VerifyCoordinateReferenceSystem();
					// A failed verification sends control to the resolver below instead of
					// returning early.
					createCoordinateTransformation = !validated;
				}
				else
				{
					_logger.LogWarning(".prj file does not exist for shape file");
					//unable to determine the coordinate reference system, so we'll need to find a matching crs
					requiresUserDefinedCrs = true;
				}

				// This first access to reader.Value is what actually creates the reader. Reading
				// the header here can throw for unsupported shape types.
				_geometryValueType = GetGeoSpatialValueType(reader.Value);
				_styleMetadata = new StyleMetaData(_geometryValueType.GetDefaultGeometryIcon(),
					SelectableColors.GetRandomColor().HexColor);
				_ordinals = BuildOrdinalMap(reader.Value.DbaseHeader.Fields);
				_verified = true;

				// A .prj that verified successfully has already set the source SRID, so no
				// resolver call is needed.
				if (!requiresUserDefinedCrs && !createCoordinateTransformation)
				{
					return reader.Value;
				}
				
				try
				{
					// Reached when there is no usable .prj or verification failed. _projection is
					// passed as it is, which may be null. An ArgumentException is only logged, and
					// the import continues with whatever source SRID is already set.
					var foundCoordinateSystem = await _coordinateSystemResolver.GetCoordinateSystem(_projection);
					CreateCoordinateTransformation(foundCoordinateSystem);
				}
				catch (ArgumentException ex)
				{
					Logger.LogWarning(ex, "Failed to parse .prj file {prj}", _projection);
				}
			}
			
			// Calls after the first skip verification and only open the file. The caller owns the
			// returned reader and must dispose it.
			return reader.Value;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to open shape file for reading");
			// Disposes only a reader that was actually created, then rethrows the original
			// exception to the caller.
			if (reader.IsValueCreated)
			{
				reader.Value.Dispose();
			}

			throw;
		}
	}

	// Mapping the clr data types loaded from shape to the valid import data types
	private DataType ToDataType(Type type)
	{
		// Strings are checked first. Floating-point numerics such as double map to Decimal and
		// integral ones to Number. Any type not listed throws, which aborts GetFields.
		if (type == typeof(string))
		{
			return DataType.String;
		}

		if (type.IsNumeric())
		{
			return type.IsFloatingPoint() ? DataType.Decimal : DataType.Number;
		}

		if (type == typeof(byte[]))
		{
			return DataType.Blob;
		}

		if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
		{
			return DataType.DateTime;
		}

		if (type == typeof(bool))
		{
			return DataType.Bool;
		}

		throw new ArgumentOutOfRangeException("The specified type (" + type.Name + ") does not map to a data type");
	}

	private async Task<bool> VerifyCoordinateReferenceSystem()
	{
		var projection = _projection;
		var coordinateSystemFactory = new CoordinateSystemFactory();
		try
		{
			//parse it
			var projectionCoordinateSystem = coordinateSystemFactory.CreateFromWkt(projection);
			// The CRS counts as matching the project when it equals the target system or carries
			// the target authority code. It is then used as the source without any datum work.
			if (projectionCoordinateSystem == SpatialServices.ToSystem ||
			    projectionCoordinateSystem.AuthorityCode == SpatialServices.TargetSrid)
			{
				_logger.LogDebug(".prj file matches project srid {srid}", SpatialServices.TargetSrid);
				// Set the source crs already
				SpatialServices.UpdateSourceSrid(projectionCoordinateSystem);
			}
			else if (projectionCoordinateSystem.Name.ContainsIgnoreCase("Mercator_Auxiliary_Sphere"))
			{
				//this is an invalid web mercator, so update to the correct one
				projectionCoordinateSystem =
					coordinateSystemFactory.CreateFromWkt(ProjectedCoordinateSystem.WebMercator.WKT);
				CreateCoordinateTransformation(projectionCoordinateSystem);
			}
			else
			{
				// The datum lookup runs only when a horizontal datum exists, the name is not WGS
				// 84, and the datum has no usable WGS 84 shift. For example,
				// "NAD_1983_UTM_Zone_10N" lacks "WGS", while "WGS_1984_UTM_Zone_33N" contains both
				// "WGS" and "84" and skips the lookup.
				var gcs = projectionCoordinateSystem.GetHorizontalDatum();
				if (gcs is not null)
				{
					// Chose WGS 84 datum if one isn't specified
					if (!projectionCoordinateSystem.Name.ContainsIgnoreCase("WGS") ||
					    !projectionCoordinateSystem.Name.Contains("84"))
					{
						if (gcs.Wgs84Parameters == null || gcs.Wgs84Parameters.HasZeroValuesOnly)
						{
							//check for known defaults
							var edctx = SpatialServices?.Directory ?? Mvvm.Mvvm.Current.Ioc.Get<ISpatialReferenceDirectory>();
							// An EPSG authority code is tried first. A directory hit replaces the
							// parsed CRS completely and returns at once.
							if (projectionCoordinateSystem.AuthorityCode > 0)
							{
								var foundBoundInDirectory = await edctx.LookupCoordinateSystem((int)projectionCoordinateSystem.AuthorityCode, SpatialReferenceAuthority.Epsg);
								if (foundBoundInDirectory != null)
								{
									projectionCoordinateSystem = foundBoundInDirectory;
									CreateCoordinateTransformation(projectionCoordinateSystem);
									return true;
								}

								_logger.LogWarning("Failed to lookup CRS by auth code {code}", projectionCoordinateSystem.AuthorityCode);
							}

							// Next it searches the local cache by CRS name, keeping only entries
							// with the same horizontal datum that do have WGS 84 shift parameters.
							// If nothing is found, it searches again by the datum's own name.
							var wellKnownSite = await edctx.LocalCache.Search(projectionCoordinateSystem.Name);
							List<CoordinateSystem> match = wellKnownSite?.Where(c =>
								projectionCoordinateSystem.IsHorizontalDatumMatch(c) && c.HasWgs84DatumShiftParameters())
								.Distinct(CoordinateSystemComparer.Instance).ToList();
							if (match == null || match.Count == 0)
							{
								var nestedMatch = await edctx.LocalCache.Search(gcs.Name);
								match = nestedMatch?.Where(c =>
									projectionCoordinateSystem.IsHorizontalDatumMatch(c) &&
									c.HasWgs84DatumShiftParameters()).Distinct(CoordinateSystemComparer.Instance).ToList();
							}

							var wellKnownMatch = match?.FirstOrDefault();
							if (wellKnownMatch != null)
							{
								if (match.Count > 0)
								{
									var distinctHorizontalDatums = match.Select(c => c.GetHorizontalDatum()).Distinct(SpatialInfoComparer.Instance).ToList();
									// If there are multiple selected, then we cannot determine which shoul be the sceondary location lookup
									if (distinctHorizontalDatums.Count > 1)
									{
										_logger.LogWarning("Found multiple horizontal datum matches for {crsName}", projectionCoordinateSystem.Name);
									}
								}
								// Only the datum of the first match is copied onto the parsed CRS.
								// Its projection parameters are left unchanged. When the matches
								// disagree on the datum, a warning is logged.
								projectionCoordinateSystem.SetHorizontalDatum(wellKnownMatch.GetHorizontalDatum());
							}
							else
							{
								_logger.LogWarning("Failed to find WGS 84 datum shift parameters");
							}
						}
						else
						{
							_logger.LogInformation("Datum shift parameters were provided in the shape file prj");
						}
					}
				}
				
				// The parsed CRS, with or without a borrowed datum, becomes the source SRID even
				// when no datum shift was found.
				CreateCoordinateTransformation(projectionCoordinateSystem);
			}

			return true;
		}
		catch (Exception ex)
		{
			// Any failure, including unparsable WKT or a directory error, warns the user and
			// returns false. OpenForRead then tries the resolver.
			_logger.LogWarning(ex, "Failed to parse .prj file {NewLine}{Projection}", Environment.NewLine, projection);
			//unable to determine the coordinate reference system, so we'll need to find a matching crs
			Warn("The coordinate system could not be verified. Coordinates may not import as expected.");
			return false;
		}
	}

	private void CreateCoordinateTransformation(CoordinateSystem coordinateSystem)
	{
		// A null CRS is ignored, so the existing source SRID stays in place.
		if (coordinateSystem is not null)
		{
			Logger.LogDebug("Updating shape file import source srid from {0} to {1}", SpatialServices.SourceSrid, coordinateSystem.AuthorityCode);
			// Update the source srid for the services
			SpatialServices.UpdateSourceSrid(coordinateSystem);
		}
	}

	private class ShapeFileImportableRecord : ParsedFieldImportableRecord
	{
		/// <summary>
		/// One GeoJSON serializer is shared by every record.
		/// </summary>
		private static readonly JsonSerializer Serializer = NetTopologySuite.IO.GeoJsonSerializer.Create();

		private readonly ILogger _logger;
		private readonly ShapefileDataReader _reader;
		private readonly int _rowNumber;
		private readonly ShapeFileImportableSource _source;

		/// <summary>
		/// A record keeps no values of its own. Every getter reads the shared reader at call time,
		/// so it must be used before RowEnumerator advances to the next row.
		/// </summary>
		public ShapeFileImportableRecord(ShapeFileImportableSource source, ShapefileDataReader reader, int rowNumber,
			ILogger logger)
		{
			_source = source;
			_reader = reader ?? throw new ArgumentNullException(nameof(reader));
			_rowNumber = rowNumber;
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));

			// The id is the source descriptor id followed by "_" and the one-based row number, and
			// the display name is the row number alone.
			Descriptor = new ImportableRecordDescriptor($"{source.Descriptor.Id}_{rowNumber}", rowNumber.ToString(), null,
				source.Descriptor);
		}

		public override ImportableRecordDescriptor Descriptor { get; }

		public override async IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name)
		{
			var ordinal = GetOrdinal(name);
			// An unknown column and a DBF null are handled the same way.
			if (ordinal < 0 || _reader.IsDBNull(ordinal))
			{
				// The Name and Id fields fall back to the row number. Row 7, for example, yields
				// "7" as both value and display text.
				if (ImportableField.NameField.MatchesName(name) || ImportableField.IdField.MatchesName(name))
				{
					var count = _rowNumber.ToString();
					yield return new ParsedFieldValue<string>(count, count);
				}

				yield break;
			}

			// The reading is offloaded to a background thread so that a slow read never blocks the caller's thread.
			var value = await Task.Run(() => _reader.GetString(ordinal)).ConfigureAwait(false);

			yield return new ParsedFieldValue<string>(value, value);
		}

		public override async IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name)
		{
			var ordinal = GetOrdinal(name);
			if (ordinal < 0 || _reader.IsDBNull(ordinal))
			{
				yield break;
			}

			// The reading is offloaded to a background thread so that a slow read never blocks the caller's thread.
			var value = await Task.Run(() => _reader.GetInt64(ordinal)).ConfigureAwait(false);

			// The display text uses the current culture, unlike the stored value.
			yield return new ParsedFieldValue<long>(value, value.ToString(CultureInfo.CurrentCulture));
		}

		public override async IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name)
		{
			var ordinal = GetOrdinal(name);
			if (ordinal < 0 || _reader.IsDBNull(ordinal))
			{
				yield break;
			}

			// The reading is offloaded to a background thread so that a slow read never blocks the caller's thread.
			var value = await Task.Run(() => _reader.GetDouble(ordinal)).ConfigureAwait(false);

			yield return new ParsedFieldValue<double>(value, value.ToString(CultureInfo.CurrentCulture));
		}

		public override async Task<ParsedFieldValue<bool>> GetBoolean(string name)
		{
			var ordinal = GetOrdinal(name);
			if (ordinal < 0 || _reader.IsDBNull(ordinal))
			{
				// Boolean returns null here, whereas the other getters yield an empty sequence.
				return null;
			}

			// The reading is offloaded to a background thread so that a slow read never blocks the caller's thread.
			var value = await Task.Run(() => _reader.GetBoolean(ordinal)).ConfigureAwait(false);

			return new ParsedFieldValue<bool>(value, null);
		}

		public override async IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name)
		{
			var ordinal = GetOrdinal(name);
			if (ordinal < 0 || _reader.IsDBNull(ordinal))
			{
				yield break;
			}

			// The reading is offloaded to a background thread so that a slow read never blocks the caller's thread.
			var value = await Task.Run(() => _reader.GetDateTime(ordinal)).ConfigureAwait(false);

			// The display text is the long date in the current culture, with the time omitted.
			yield return new ParsedFieldValue<DateTime>(value, value.ToLongDateString());
		}

		public override async IAsyncEnumerable<ImportableGeometry> GetGeometry(string name)
		{
			// Only the single geometry field built for this source's geometry kind is accepted.
			if (!ImportableField.ForGeometry(_source._geometryValueType).MatchesName(name))
			{
				throw new ArgumentException("The field does not match the geometry field");
			}

			var geometry = _reader.Geometry;
			// An empty geometry produces a user-visible warning and no items.
			if (geometry.IsEmpty)
			{
				_source.Warn("Geometry was not imported because it was empty");
				yield break;
			}

			var geometryValueType = _source._geometryValueType;
			// Multi-geometries are split into their parts, and each part is emitted separately as
			// MultiGeometry. Any other geometry becomes exactly one item.
			switch (geometry)
			{
				case MultiPolygon multiPolygon:
				{
					foreach (var singularGeometry in multiPolygon.Geometries)
					{
						yield return await GetImportableGeometry(singularGeometry, true, geometryValueType).ConfigureAwait(false);
					}

					break;
				}
				case MultiPoint multiPoint:
				{
					foreach (var singularGeometry in multiPoint.Geometries)
					{
						yield return await GetImportableGeometry(singularGeometry, true, geometryValueType).ConfigureAwait(false);
					}

					break;
				}
				case MultiLineString multiLine:
				{
					foreach (var singularGeometry in multiLine.Geometries)
					{
						yield return await GetImportableGeometry(singularGeometry, true, geometryValueType).ConfigureAwait(false);
					}

					break;
				}
				default:
					yield return await GetImportableGeometry(geometry, false, geometryValueType).ConfigureAwait(false);
					break;
			}
		}

		public override Task<StyleMetaData> GetStyle()
		{
			return Task.FromResult<StyleMetaData>(null);
		}

		private static void CoordinateTransformGeometry(Geometry geometry, ISpatialReferenceServices transformer)
		{
			// Coordinates are changed in place on the reader's geometry. Z is transformed only
			// when it is a real non-zero number. Otherwise only X and Y are transformed and Z is
			// left as it was.
			foreach (var c in geometry.Coordinates)
			{
				if (!double.IsNaN(c.Z) && c.Z != 0)
				{
					var (x, y, z) = transformer.Transform(c.X, c.Y, c.Z);
					c.X = x;
					c.Y = y;
					c.Z = z;
				}
				else
				{
					var (x, y) = transformer.Transform(c.X, c.Y);
					c.X = x;
					c.Y = y;
				}
			}
		}

		private Task<ImportableGeometry> GetImportableGeometry(Geometry geometry, bool isMultiGeometry,
			TraitValueTypes.GeoSpatialValueTypes geometryValueType)
		{
			// Ensure that the geometry is transformed if required
			if (_source.SpatialServices is not null)
			{
				// The geometry is transformed before serialization so that both the GeoJSON and
				// the envelope below are in the target system.
				CoordinateTransformGeometry(geometry, _source.SpatialServices);
			}

			string value;
			try
			{
				using (var sw = new StringWriter())
				{
					using (JsonWriter writer = new JsonTextWriter(sw))
					{
						Serializer.Serialize(writer, geometry);
						value = sw.ToString();
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Failed to write geo json value");
				// This is some type of invalid geometry that is possibly causing a failure
				using (var sw = new StringWriter())
				{
					using (JsonWriter writer = new JsonTextWriter(sw))
					{
						// If that fails, the geometry is serialized again as its concrete line,
						// point or polygon type. Any other type ends the import with the original
						// exception attached.
						switch (geometry)
						{
							case LineString lineString:
								Serializer.Serialize(writer, lineString);
								value = sw.ToString();
								break;
							case Point point:
								Serializer.Serialize(writer, point);
								value = sw.ToString();
								break;
							case Polygon polygon:
								Serializer.Serialize(writer, polygon);
								value = sw.ToString();
								break;
							default:
								throw new ImportException("The geometry could not be imported", ex);
						}
					}
				}
			}

			// Envelope the geometry
			GeographicBoundingBox envelope;
			// NetTopologySuite's Envelope is a Point, a two-point LineString or a rectangle
			// Polygon, depending on whether the extent is zero in both axes, one axis or neither.
			// Each box takes Y before X for its minimum corner and then its maximum corner.
			switch (geometry.Envelope)
			{
				case Point point:
					envelope = new GeographicBoundingBox(point.Y, point.X, point.Y, point.X);
					break;
				case LineString line:
				{
					// The extent is zero along one axis, so the two endpoints are ordered axis by
					// axis into minimum and maximum.
					var first = line.Coordinates[0];
					var second = line.Coordinates[1];
					envelope = new GeographicBoundingBox(Math.Min(first.Y, second.Y), Math.Min(first.X, second.X),
						Math.Max(first.Y, second.Y), Math.Max(first.X, second.X));
					break;
				}
				case Polygon polygon:
				{
					// The envelope rectangle's first and third vertices are opposite corners. That
					// gives the minimum corner followed by the maximum corner.
					var br = polygon.Coordinates[0];
					var tl = polygon.Coordinates[2];
					envelope = new GeographicBoundingBox(br.Y, br.X, tl.Y, tl.X);
					break;
				}
				default:
					// An empty envelope falls through to an all-zero box.
					envelope = new GeographicBoundingBox(0, 0, 0, 0);
					break;
			}

			// A part of a multi-geometry is labelled MultiGeometry. Any other geometry keeps the
			// source's geometry kind.
			return Task.FromResult(new ImportableGeometry(
				isMultiGeometry ? TraitValueTypes.GeoSpatialValueTypes.MultiGeometry : geometryValueType, value, envelope));
		}

		private int GetOrdinal(string name)
		{
			// Delegates to the source, so renamed duplicate columns resolve the same way they do
			// in GetFields.
			return _source.GetOrdinal(name);
		}
	}

	private class RowEnumerator : IAsyncEnumerable<IParsedFieldImportableRecord>
	{
		private readonly ILogger _logger;
		private readonly ShapeFileImportableSource _source;

		public RowEnumerator(ShapeFileImportableSource source, ILogger logger)
		{
			_source = source;
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		public async IAsyncEnumerator<IParsedFieldImportableRecord> GetAsyncEnumerator(
			CancellationToken cancellationToken = new())
		{
			// Each record read is offloaded to a background thread so the caller's `await foreach` never blocks
			// synchronously. Unsuccessful reads are retried to work around transient failures.
			var reader = await _source.OpenForRead().ConfigureAwait(false);
			try
			{
				// The row count from the header bounds the loop. An empty file yields nothing, but
				// the reader is still disposed by the finally block.
				var readCount = reader.RecordCount;
				if (readCount == 0)
				{
					yield break;
				}

				const int maxRetries = 3;
				var retryCount = 0;
				// A false Read is retried up to three more times, so there are four attempts at
				// most. retryCount records how many retries happened.
				AsyncRetryPolicy<bool> retryPolicy = Policy.HandleResult<bool>(success => !success)
					.RetryAsync(maxRetries, (_, _) => retryCount++);

				for (var i = 0; i < readCount; i++)
				{
					// The counter is reset for each row so the log and the check below refer to
					// this row only.
					retryCount = 0;
					// Read moves the shared reader to the next row. A cancelled token prevents the
					// background task from starting.
					var result = await retryPolicy.ExecuteAsync(() => Task.Run(reader.Read, cancellationToken));
					if (result)
					{
						if (retryCount > 0)
						{
							_logger.LogInformation($"Shape record required {retryCount} attempts");
						}

						// The record reads the reader's current row. Row numbers are one-based, so
						// the first record is 1.
						yield return new ShapeFileImportableRecord(_source, reader, i + 1, _logger);
						continue;
					}

					// A false result with no retries recorded ends enumeration quietly. Otherwise
					// the import fails, naming the one-based record.
					if (retryCount <= 0)
					{
						break;
					}

					throw new ImportException($"Shape read unsuccessful on record number {i + 1}");
				}
			}
			finally
			{
				// The finally block runs when the loop ends, when it throws, and when the consumer
				// disposes the enumerator early.
				reader.Dispose();
			}
		}
	}
}
