/*
 * Maps US State Plane zone names to EPSG SRIDs and uses zone polygons from an embedded GeoJSON
 * resource to answer two questions: which zone contains a point, and what a zone's bounding box
 * is. Both public lookups go through GetZones, which loads and parses the resource on demand. The
 * parsed collection is held only through a weak reference, so it can be reclaimed by the garbage
 * collector and reloaded on a later call. Features are tied to the table by their ZONENAME
 * attribute, compared ordinally (case-sensitive) with the dictionary keys. Load failures are
 * logged and come back as null results instead of exceptions.
 */
using Microsoft.Extensions.Logging;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json;
using System.Reflection;

namespace DorneBex.Gis.CoordinateSystems;

public class StatePlaneCrsIdentifierService
{
	/// <summary>
	/// Keys must match the GeoJSON ZONENAME values exactly, because both lookups compare them
	/// ordinally. The SRID-to-name direction is a linear scan over these values.
	/// </summary>
	private static readonly Dictionary<string, int> StatePlaneZoneEpsgMappings = new Dictionary<string, int>
	{
		{ "Alabama East", 6355 },
		{ "Alabama West", 6356 },
		{ "Alaska Zone 1", 26931 },
		{ "Alaska Zone 2", 26932 },
		{ "Alaska Zone 3", 26933 },
		{ "Alaska Zone 4", 26934 },
		{ "Alaska Zone 5", 26935 },
		{ "Alaska Zone 6", 26936 },
		{ "Alaska Zone 7", 26937 },
		{ "Alaska Zone 8", 26938 },
		{ "Alaska Zone 9", 26939 },
		{ "Alaska Zone 10", 26940 },
		{ "Arizona East", 6407 },
		{ "Arizona Central", 6405 },
		{ "Arizona West", 6409 },
		{ "Arkansas North", 6411 },
		{ "Arkansas South", 6413 },
		{ "California Zone 1", 6416 },
		{ "California Zone 2", 6418 },
		{ "California Zone 3", 6420 },
		{ "California Zone 4", 6422 },
		{ "California Zone 5", 6424 },
		{ "California Zone 6", 6426 },
		{ "Colorado North", 6430 },
		{ "Colorado Central", 6428 },
		{ "Colorado South", 6432 },
		{ "Connecticut", 6434 },
		{ "Delaware", 6436 },
		{ "Florida North", 6441 },
		{ "Florida East", 6438 },
		{ "Florida West", 6443 },
		{ "Georgia East", 6445 },
		{ "Georgia West", 6447 },
		{ "Idaho East", 6451 },
		{ "Idaho Central", 6449 },
		{ "Idaho West", 6453 },
		{ "Illinois East", 6455 },
		{ "Illinois West", 6457 },
		{ "Indiana East", 6459 },
		{ "Indiana West", 6461 },
		{ "Iowa North", 6463 },
		{ "Iowa South", 6465 },
		{ "Kansas North", 6467 },
		{ "Kansas South", 6469 },
		{ "Kentucky North", 6471 },
		{ "Kentucky South", 6475 },
		{ "Louisiana North", 6477 },
		{ "Louisiana South", 6479 },
		{ "Maine East", 6484 },
		{ "Maine West", 6486 },
		{ "Maryland", 6488 },
		{ "Massachusetts Mainland", 6492 },
		{ "Massachusetts Island", 6490 },
		{ "Michigan North", 6496 },
		{ "Michigan Central", 6494 },
		{ "Michigan South", 6499 },
		{ "Minnesota North", 6503 },
		{ "Minnesota Central", 6501 },
		{ "Minnesota South", 6505 },
		{ "Mississippi East", 6507 },
		{ "Mississippi West", 6510 },
		{ "Missouri East", 26996 },
		{ "Missouri Central", 26997 },
		{ "Missouri West", 26998 },
		{ "Montana", 6515 },
		{ "Nebraska", 6880 },
		{ "Nevada East", 6521 },
		{ "Nevada Central", 6519 },
		{ "Nevada West", 6523 },
		{ "New Hampshire", 6525 },
		{ "New Jersey", 6527 },
		{ "New Mexico East", 6531 },
		{ "New Mexico Central", 6529 },
		{ "New Mexico West", 6533 },
		{ "New York East", 6537 },
		{ "New York Central", 6535 },
		{ "New York West", 6541 },
		{ "New York Long Island", 6539 },
		{ "North Carolina", 6543 },
		{ "North Dakota North", 6545 },
		{ "North Dakota South", 6547 },
		{ "Ohio North", 6549 },
		{ "Ohio South", 6551 },
		{ "Oklahoma North", 6553 },
		{ "Oklahoma South", 6555 },
		{ "Oregon North", 6559 },
		{ "Oregon South", 6561 },
		{ "Pennsylvania North", 6563 },
		{ "Pennsylvania South", 6565 },
		{ "Rhode Island", 6568 },
		{ "South Carolina", 6570 },
		{ "South Dakota North", 6572 },
		{ "South Dakota South", 6574 },
		{ "Tennessee", 6576 },
		{ "Texas North", 6582 },
		{ "Texas North Central", 6584 },
		{ "Texas Central", 6578 },
		{ "Texas South Central", 6588 },
		{ "Texas South", 6586 },
		{ "Utah North", 6626 },
		{ "Utah Central", 6625 },
		{ "Utah South", 6627 },
		{ "Vermont", 6590 },
		{ "Virginia North", 6593 },
		{ "Virginia South", 6595 },
		{ "Washington North", 6597 },
		{ "Washington South", 6599 },
		{ "West Virginia North", 6601 },
		{ "West Virginia South", 6603 },
		{ "Wisconsin North", 6607 },
		{ "Wisconsin Central", 6605 },
		{ "Wisconsin South", 6609 },
		{ "Wyoming East", 6612 },
		{ "Wyoming East Central", 6614 },
		{ "Wyoming West Central", 6618 },
		{ "Wyoming West", 6616 }
	};

	/// <summary>
	/// Stays null until the first GetZones call. Because the reference is weak, the parsed zones
	/// can be collected between calls.
	/// </summary>
	private WeakReference<FeatureCollection>? _zonesRef = null;
	private readonly ILogger _logger;

	public StatePlaneCrsIdentifierService(ILogger logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// Works in three steps: find the zone name for the SRID, find the feature with that name, then
	/// return its envelope. For example, 6355 gives "Alabama East", which gives that feature's
	/// bounding box. Any step that fails returns null.
	/// </summary>
	public CrsAreaOfUse? GetZoneExtentForSrid(int srid)
	{
		// Find zone name from EPSG code
		var zoneName = StatePlaneZoneEpsgMappings
			.FirstOrDefault(kvp => kvp.Value == srid).Key;

		// When no value matches, FirstOrDefault returns a default pair whose Key is null, so this
		// check is what detects an unmapped SRID.
		if (zoneName == null)
			return null;

		var zones = GetZones();
		if (zones == null)
			return null;

		var matchingZone = zones.FirstOrDefault(f =>
			string.Equals(f.Attributes["ZONENAME"]?.ToString(), zoneName, StringComparison.Ordinal));

		if (matchingZone == null)
			return null;

		var envelope = matchingZone.Geometry?.EnvelopeInternal;
		// A geometry with no coordinates has an IsNull envelope, and its min and max values are
		// meaningless.
		if (envelope == null || envelope.IsNull)
			return null;

		// The arguments are passed as MinY, MaxY, MinX, MaxX, meaning the Y bounds come before the
		// X bounds.
		return new CrsAreaOfUse(envelope.MinY, envelope.MaxY, envelope.MinX, envelope.MaxX, zoneName);
	}

	/// <summary>
	/// Scans every zone in file order. A zone that contains the point but has no name or no mapping
	/// is logged, and the scan goes on, so a later overlapping zone can still match. The point must
	/// be in the same coordinates as the resource geometries.
	/// </summary>
	public int? GetStatePlaneSridForLocation(Point point)
	{
		var zones = GetZones();
		if (zones == null)
		{
			return null;
		}

		foreach (NetTopologySuite.Features.IFeature zone in zones)
		{
			// Contains is false for a point lying exactly on a polygon boundary, so a point on a
			// zone edge may match no zone.
			if (zone.Geometry.Contains(point))
			{
				var zoneName = zone.Attributes["ZONENAME"]?.ToString();
				if (string.IsNullOrWhiteSpace(zoneName))
				{
					_logger.LogWarning("Found matching zone but ZONENAME attribute is missing or empty");
				}
				else if (StatePlaneZoneEpsgMappings.TryGetValue(zoneName, out int epsgCode))
				{
					return epsgCode;
				}
				else
				{
					_logger.LogWarning("Zone '{ZoneName}' found but no EPSG mapping exists", zoneName);
				}
			}
		}

		// Reached when no zone contains the point, or when none of the containing zones maps to an
		// EPSG code.
		_logger.LogInformation("No state plane zone found for point ({X}, {Y})", point.X, point.Y);
		return null;
	}

	private FeatureCollection? GetZones()
	{
		try
		{
			// Reloads when nothing has been loaded yet or when the earlier collection has been
			// garbage collected.
			if (_zonesRef is null ||
				!_zonesRef.TryGetTarget(out var zones))
			{
				zones = LoadStatePlaneInformation();
				// The local variable keeps the new collection alive for this caller, while the
				// weak reference lets it go afterwards.
				_zonesRef = new WeakReference<FeatureCollection>(zones);
			}

			return zones;
		}
		catch (Exception ex)
		{
			// The weak reference is not updated on failure, so the next call tries the load again.
			_logger.LogError(ex, "Failed to load state plane zone information");
		}

		return null;
	}

	/// <summary>
	/// Loads the embedded GeoJSON file containing state plane zones.
	/// </summary>
	/// <returns>A FeatureCollection of state plane zones.</returns>
	private FeatureCollection LoadStatePlaneInformation()
	{
		var assembly = Assembly.GetExecutingAssembly();
		// The resource must be embedded in this assembly under exactly this manifest name.
		var resourceName = "DorneBex.Gis.Resources.USA_State_Plane_Zones_NAD83.geojson";

		using var stream = assembly.GetManifestResourceStream(resourceName)
			?? throw new InvalidOperationException($"Embedded resource '{resourceName}' not found");

		using var reader = new StreamReader(stream);
		var json = reader.ReadToEnd();

		var serializer = GeoJsonSerializer.Create();
		using var stringReader = new StringReader(json);
		using var jsonReader = new JsonTextReader(stringReader);

		// A null result, such as a literal JSON null, becomes an exception, which GetZones catches
		// and logs.
		return serializer.Deserialize<FeatureCollection>(jsonReader)
			?? throw new InvalidOperationException("Failed to deserialize state plane zones GeoJSON");
	}
}
