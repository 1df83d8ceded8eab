/*
 * Resolves spatial reference IDs to ProjNet coordinate systems by trying an in-memory dictionary
 * first, then an injected local store, then two online WKT directories. Both public lookup paths,
 * for parsed systems and for WKT text, go through LookupWkt, whose fetch helpers write each hit
 * into the in-memory dictionary as a side effect. Each successful download is parsed, given a
 * fallback authority, and pushed to the local store, so later runs can skip the network. The
 * in-memory dictionary is seeded per instance with four built-in systems and is keyed by SRID plus
 * authority.
 */
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DorneBex.Gis.CoordinateSystems;

public class SpatialReferenceDirectory : ISpatialReferenceDirectory
{   
    public const int Nad83Srid = 4269;

    public const int Nad832011Srid = 6318;

    public const int Nad83PA11Srid = 6321;

    public const int Nad83MA11Srid = 6324;

    public const int Etrs89Srid = 4258;

    public const string Nad83Wkt4269 = """GEOGCS["NAD83", DATUM["North_American_Datum_1983", SPHEROID["GRS 1980", 6378137, 298.257222101, AUTHORITY["EPSG", "7019"]], TOWGS84[-0.9956, 1.9013, 0.5215, 0.025915, 0.009426, 0.011599, -0.00062], AUTHORITY["EPSG", "6269"]], PRIMEM["Greenwich", 0, AUTHORITY["EPSG", "8901"]], UNIT["degree", 0.0174532925199433, AUTHORITY["EPSG", "9122"]], AUTHORITY["EPSG", "4269"]]""";

    public const string Nad83Wkt6318 = """GEOGCS["NAD83(2011)", DATUM["NAD83_National_Spatial_Reference_System_2011", SPHEROID["GRS 1980", 6378137, 298.257222101, AUTHORITY["EPSG", "7019"]], TOWGS84[-1.016916, 1.921143, 0.5616, 0.02788, -0.012899, 0.010086, 0.001237], AUTHORITY["EPSG", "1116"]], PRIMEM["Greenwich", 0, AUTHORITY["EPSG", "8901"]], UNIT["degree", 0.0174532925199433, AUTHORITY["EPSG", "9122"]], AUTHORITY["EPSG", "6318"]]""";

    public const string MapTilerApiUrl = $"https://epsg.io";

    public const string SpatialRefUrl = $"https://spatialreference.org/ref";

    public const int WebMercatorSrid = 3857;

    public const int Wgs84Srid = 4326;

    /// <summary>
    /// Filled once by the static constructor with four entries; each instance copies them into its
    /// own cache under the EPSG authority.
    /// </summary>
    private static readonly Dictionary<int, string> DefaultCoordinateSystemsWkt;

    /// <summary>
    /// Keyed by SRID and authority, so the same number under EPSG and ESRI is stored separately.
    /// Concurrent dictionary, safe for lookups running at once.
    /// </summary>
    private readonly ConcurrentDictionary<CoordinateSystemKey, CoordinateSystem> _cache = new();

    public SpatialReferenceDirectory(ICoordinateSystemsCache localCache, ILogger<SpatialReferenceDirectory> logger)
    {
        LocalCache = localCache ?? throw new ArgumentNullException(nameof(localCache));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        CoordinateSystemFactory = new CoordinateSystemFactory();
        CoordinateTransformFactory = new CoordinateTransformationFactory();
        HttpClient = new HttpClient();
        // Each instance creates and owns its own client, so this header is set once per instance
        // and sent with every download.
        HttpClient.DefaultRequestHeaders.Add("user-agent", "Uinta/1.0");

        // TryAdd leaves an entry alone if the key is already present; later lookups for these four
        // SRIDs never reach the local store or the network.
        foreach (var pair in DefaultCoordinateSystemsWkt)
            _cache.TryAdd(new CoordinateSystemKey(pair.Key, SpatialReferenceAuthority.Epsg), CoordinateSystemFactory.CreateFromWkt(pair.Value));
    }

    static SpatialReferenceDirectory()
    {
        DefaultCoordinateSystemsWkt = new Dictionary<int, string>
        {
            { Nad83Srid, Nad83Wkt4269 },
            { Wgs84Srid, Wgs84.WKT },
            { WebMercatorSrid, ProjectedCoordinateSystem.WebMercator.WKT },
            { Nad832011Srid, Nad83Wkt6318 },
        };
    }

    /// <summary>
    /// The same ProjNet object supplies the WKT for the WGS84 default entry.
    /// </summary>
    public static GeographicCoordinateSystem Wgs84 => GeographicCoordinateSystem.WGS84;

    public ILogger Logger { get; }

    protected internal CoordinateSystemFactory CoordinateSystemFactory { get; }

    protected internal CoordinateTransformationFactory CoordinateTransformFactory { get; }

    protected internal HttpClient HttpClient { get; }

    public ICoordinateSystemsCache LocalCache { get; }

    public void RegisterCoordinateSystem(int srid, CoordinateSystem coordinateSystem, SpatialReferenceAuthority type = SpatialReferenceAuthority.Epsg)
    { 
        // Indexer assignment replaces any existing entry, including a built-in default, and later
        // lookups for this key return it without any fetch.
        _cache[new CoordinateSystemKey(srid, type)] = coordinateSystem;
    }

    public Task<CoordinateSystem?> LookupCoordinateSystem(int srid, SpatialReferenceAuthority type = SpatialReferenceAuthority.Epsg)
    {
        return LookupCoordinateSystem(new CoordinateSystemKey(srid, type));
    }

    public Task<string?> LookupWkt(int srid, SpatialReferenceAuthority type = SpatialReferenceAuthority.Epsg)
    {
        return LookupWkt(new CoordinateSystemKey(srid, type));
    }

    public async Task<CoordinateSystem?> LookupCoordinateSystem(CoordinateSystemKey key)
    {
        // A hit here returns the shared instance itself, not a copy.
        if (_cache.TryGetValue(key, out var cachedCoordinateSystem))
            return cachedCoordinateSystem;

        var wkt = await LookupWkt(key);

        if (wkt is null)
        {
            Logger.LogWarning("Failed to find WKT matching SRID: {0}", key.Srid);
            return null;
        }

        // LookupWkt's helpers store the parsed system in the cache as a side effect, so this
        // second check reuses that instance instead of parsing the WKT again. Only an entry that
        // is still missing is parsed here.
        if (_cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var cs = CoordinateSystemFactory.CreateFromWkt(wkt);
        _cache[key] = cs;
        return cs;
    }

    public async Task<string?> LookupWkt(CoordinateSystemKey key)
    {
        // Example: (4326, Epsg) is preloaded, so its WKT property is returned with no local or
        // online call.
        if (_cache.TryGetValue(key, out var cachedCoordinateSystem))
            return cachedCoordinateSystem.WKT;

        // A local hit is also written to the in-memory cache inside FetchFromLocalCache.
        var (wasCached, wkt) = await FetchFromLocalCache(key);
        if (wasCached) return wkt;

        return await FetchWktFromInternet(key);
    }

    internal async Task<string?> FetchWktFromInternet(CoordinateSystemKey key)
    {
        string? wkt;
        try
        {
            // ESRI and user-defined keys come back null here, so the ?? below sends them to the
            // second directory. An exception that escapes the first directory's own retry also
            // falls through to it.
            wkt = await FetchWktFromMapTiler(key);
        }
        catch(Exception ex)
        {
            Logger.LogWarning(ex, "An error occurred while fetching the wkt");
            return await FetchWktFromSpatialReferenceDotOrg(key);
        }

        return wkt ?? await FetchWktFromSpatialReferenceDotOrg(key);
    }

    internal async Task<(bool cached, string? wkt)> FetchFromLocalCache(CoordinateSystemKey key)
    {
        try
        {
            // The local store is queried by SRID alone, so a hit is cached under the requested key
            // whatever its authority.
            var localCoordinateSystem = await LocalCache.Lookup(key.Srid);
            if (localCoordinateSystem is not null)
            {
                _cache[key] = localCoordinateSystem;
                return (true, localCoordinateSystem.WKT);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the local store is logged and treated as a miss, so the lookup
            // continues online.
            Logger.LogWarning(ex, "Failed to find coordinate system {0} from local cache", key.Srid);
        }

        Logger.LogDebug("No cache of SRID: {0}", key.Srid);
        return (false, default);
    }

    private async Task<string?> FetchWktFromMapTiler(CoordinateSystemKey key)
    {
        if (key.Type is SpatialReferenceAuthority.Esri or SpatialReferenceAuthority.UserDefined)
            return null;
        // Example: SRID 2272 requests "/2272.wkt". If that throws HttpRequestException, the retry
        // asks for "/2272.esriwkt" without throwOnFail, so a second failure returns null.
        var onlineDirectoryUrl = $"{MapTilerApiUrl}/{key.Srid}.wkt";
        try
        {
            return await DownloadCoordinateSystem(key, onlineDirectoryUrl, true);
        }
        catch (HttpRequestException ex)
        {
            Logger.LogWarning(ex, "Retrying with esri wkt");
            return await DownloadCoordinateSystem(key, $"{MapTilerApiUrl}/{key.Srid}.esriwkt");
        }
    }

    private async Task<string?> FetchWktFromSpatialReferenceDotOrg(CoordinateSystemKey key)
    {
        // Unknown is treated as EPSG. Any other unmapped value throws, and the exception leaves
        // the lookup because nothing above this call catches it.
        var authority = key.Type switch
        {
            SpatialReferenceAuthority.Unknown => "epsg",
            SpatialReferenceAuthority.Epsg => "epsg",
            SpatialReferenceAuthority.Esri => "esri",
            SpatialReferenceAuthority.UserDefined => "sr-org",
            _ => throw new ArgumentOutOfRangeException(nameof(key.Type), key.Type, $"Unsupported reference system authority {key.Type}")
        };

        var format = "ogcwkt";

        // Example: (2272, Esri) builds "…/esri/2272/ogcwkt/".
        var url = $"{SpatialRefUrl}/{authority}/{key.Srid}/{format}/";

        return await DownloadCoordinateSystem(key, url);
    }

    private async Task<string?> DownloadCoordinateSystem(CoordinateSystemKey key, string onlineDirectoryUrl, bool throwOnFail = false)
    {
        // Any SRID below 1000, such as 999, returns null before a request is made, for both
        // directories.
        if(key.Srid < 1000)
        {
            Logger.LogDebug("{0} does not appear to be a valid SRID", key.Srid);
            return null;
        }

        Logger.LogInformation("Fetching WKT from {0}", onlineDirectoryUrl);
        CoordinateSystem coordSys;
        try
        {
            var wkt = await HttpClient.GetStringAsync(onlineDirectoryUrl);
            if (wkt is not null)
            {
                Logger.LogDebug("Downloaded WKT: {0}", wkt);
                coordSys = CoordinateSystemFactory.CreateFromWkt(wkt);
                // The cached object is the same reference that is changed below, so the in-memory
                // entry also gets the authority defaults.
                _cache[key] = coordSys;
                try
                {
                    // A parsed code of 0 or less is replaced by the requested SRID, and a missing
                    // authority becomes "EPSG" even for ESRI keys. A failure while storing locally
                    // is only logged, and the downloaded text is still returned.
                    coordSys.AuthorityCode = coordSys.AuthorityCode > 0 ? coordSys.AuthorityCode : key.Srid;
                    coordSys.Authority ??= "EPSG";
                    await CacheLocally(coordSys, key.Srid);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to cache coordinate system {0} locally", key.Srid);
                }
                return wkt;
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to fetch coordinate system ID {0} from {1}", key.Srid, onlineDirectoryUrl);
            // Only the first directory's ".wkt" request passes throwOnFail. An
            // HttpRequestException then triggers its ESRI-format retry, and any other error, such
            // as a WKT parse failure, reaches FetchWktFromInternet and falls back to the second
            // directory.
            if (throwOnFail) throw;
        }
        return null!;
    }

    private Task CacheLocally(IInfo coordinateSystem, int srid)
    {
        return LocalCache.Add(coordinateSystem, srid);
    }

    /// <summary>
    /// Record value equality lets separately built keys with the same SRID and authority match in
    /// the concurrent dictionary.
    /// </summary>
    public record CoordinateSystemKey(int Srid, SpatialReferenceAuthority Type);
}
