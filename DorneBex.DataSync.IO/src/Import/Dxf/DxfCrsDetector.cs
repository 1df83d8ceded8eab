using System.Globalization;
using System.Text;
using System.Xml.Linq;
using DorneBex.Gis;
using Microsoft.Extensions.Logging;
namespace DorneBex.DataSync.IO.Import.Dxf;

/// <summary>
/// Detects and extracts Coordinate Reference System information from DXF files.
/// </summary>
public class DxfCrsDetector
{
    private const string GeoDataMarker = "GEODATA";
    private readonly ILogger _logger;

    public DxfCrsDetector(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Detects the CRS from a DXF file.
    /// </summary>
    public CrsDetectionResult Detect(string fileContent, (double MinX, double MaxX, double MinY, double MaxY) bounds)
    {
        // Try to extract CRS from file content
        var extractedCrs = ExtractCrsFromFileContent(fileContent);

        if (extractedCrs != null)
        {
            // Logged for every source, including reference-point inference, before the result type
            // is chosen.
            _logger.LogInformation("DXF CRS extraction: EPSG={Epsg}, Name={Name}, HasWkt={HasWkt}",
                extractedCrs.EpsgCode, extractedCrs.CrsName, !string.IsNullOrEmpty(extractedCrs.Wkt));
        }

        // Embedded WKT takes priority; any EPSG code or name it carries is already filled in, so
        // the fallbacks below only apply when those are absent.
        if (extractedCrs != null && !string.IsNullOrEmpty(extractedCrs.Wkt))
        {
            return new CrsDetectionResult(
                Wkt: extractedCrs.Wkt,
                SuggestedEpsg: extractedCrs.EpsgCode ?? TryExtractEpsgFromWkt(extractedCrs.Wkt),
                SuggestedName: extractedCrs.CrsName ?? TryExtractNameFromWkt(extractedCrs.Wkt),
                Confidence: CrsConfidence.High,
                IsLocalCoordinateSystem: false);
        }

        // An XML Dictionary block inside GEODATA gives us an EPSG code (and possibly a name) but
        // not necessarily WKT. Return that as a high-confidence result rather than falling through
        // to coordinate guessing.
        if (extractedCrs != null && extractedCrs.EpsgCode.HasValue)
        {
            _logger.LogInformation("Detected CRS from XML Dictionary: EPSG:{Epsg} ({Name})",
                extractedCrs.EpsgCode, extractedCrs.CrsName);
            return new CrsDetectionResult(
                Wkt: null,
                SuggestedEpsg: extractedCrs.EpsgCode,
                SuggestedName: extractedCrs.CrsName ?? $"EPSG:{extractedCrs.EpsgCode}",
                Confidence: CrsConfidence.High,
                IsLocalCoordinateSystem: false);
        }

        // Check if this is a local coordinate system
        if (IsLocalCoordinateSystem(bounds))
        {
            _logger.LogWarning("Detected local coordinate system");
            return new CrsDetectionResult(
                Wkt: null,
                SuggestedEpsg: null,
                SuggestedName: null,
                Confidence: CrsConfidence.Unknown,
                IsLocalCoordinateSystem: true);
        }

        // Try to guess from coordinate ranges, using $INSUNITS to disambiguate unresolved local
        // CAD coordinates from true geographic ones.
        var insUnits = ExtractInsUnits(fileContent);
        return GuessFromCoordinates(bounds, insUnits);
    }

    /// <summary>
    /// Sources are tried in order: WKT, Dictionary XML, reference points. The first non-null result
    /// wins, even if a later source would add an EPSG code.
    /// </summary>
    private ExtractedCrsInfo? ExtractCrsFromFileContent(string fileContent)
    {
        // First, check for GEODATA with embedded WKT (standard format)
        var wktInfo = ExtractWktFromFileContent(fileContent);
        if (!string.IsNullOrEmpty(wktInfo))
        {
            return new ExtractedCrsInfo(wktInfo, TryExtractEpsgFromWkt(wktInfo), TryExtractNameFromWkt(wktInfo));
        }

        // Second, check for GEODATA with XML Dictionary format
        // This is what certain desktop GIS products write. The <Dictionary> holds XML Schema-style CoordRF data.
        var xmlCrsInfo = ExtractCrsFromXmlDictionary(fileContent);
        if (xmlCrsInfo != null)
        {
            return xmlCrsInfo;
        }

        // Third, check for GEODATA reference points (geographic + projected coordinates)
        var refPointCrsInfo = ExtractCrsFromGeoDataReferencePoints(fileContent);
        if (refPointCrsInfo != null)
        {
            return refPointCrsInfo;
        }

        return null;
    }

    /// <summary>
    /// Extracts WKT directly from DXF file content when it's stored in a GEODATA block.
    /// The WKT is typically stored as DXF group code 301.
    /// </summary>
    private string? ExtractWktFromFileContent(string fileContent)
    {
        var geoDataMarkerIndex = fileContent.IndexOf(GeoDataMarker, StringComparison.OrdinalIgnoreCase);
        if (geoDataMarkerIndex < 0)
        {
            return null;
        }

        // Look for group code 301 (WKT string) after the GEODATA marker.
        // A match for "301" could also appear in binary or other data first, so confirm that the
        // value actually starts with a known WKT keyword before accepting it.
        var search = geoDataMarkerIndex;
        // The search is ordinal and not anchored to a line start, so "301\r\n" also matches inside
        // longer codes such as "1301" or inside values; the keyword check below is what rejects
        // such hits. CRLF is tried first, so in a CRLF file the LF form is never reached.
        while (search < fileContent.Length)
        {
            var wktCodeIndex = fileContent.IndexOf("301\r\n", search, StringComparison.Ordinal);
            if (wktCodeIndex < 0)
            {
                // Only tried when no CRLF form exists anywhere after the marker, so a mixed-ending
                // file resolves to the first CRLF match even if an LF match comes earlier.
                wktCodeIndex = fileContent.IndexOf("301\n", search, StringComparison.Ordinal);
            }

            if (wktCodeIndex < 0)
            {
                return null;
            }

            // Skip past "301" and line ending
            var valueStart = wktCodeIndex + (fileContent[wktCodeIndex + 3] == '\r' ? 5 : 4);
            var valueEnd = fileContent.IndexOf('\n', valueStart);
            if (valueEnd < 0)
            {
                valueEnd = fileContent.Length;
            }

            var wkt = fileContent[valueStart..valueEnd].Trim();

            // StartsWith(string) here is culture-sensitive; the keywords are plain ASCII, so the
            // result matches an ordinal check for them.
            if (wkt.StartsWith("PROJCS") || wkt.StartsWith("GEOGCS") || wkt.StartsWith("COMPD_CS") ||
                wkt.StartsWith("GEOCCS") || wkt.StartsWith("LOCAL_CS"))
            {
                return wkt;
            }

            _logger.LogWarning("Found DXF group code 301 near GEODATA but value did not start with a recognized WKT keyword: {Preview}",
                wkt.Length > 60 ? wkt[..60] + "..." : wkt);
            search = wktCodeIndex + 3;
        }

        return null;
    }

    /// <summary>
    /// Extracts CRS information from GEODATA XML Dictionary format.
    /// This format uses XML Schema-style CoordRF data with ogcwkt:ProjectedCoordinateSystem.
    /// </summary>
    private ExtractedCrsInfo? ExtractCrsFromXmlDictionary(string fileContent)
    {
        // Look for the Dictionary XML content after GEODATA.
        var lines = fileContent.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            // Exact, case-sensitive match on the trimmed line, unlike the case-insensitive IndexOf
            // used for the WKT search.
            if (line != GeoDataMarker)
            {
                continue;
            }

            // Collect DXF group code 303/301 chunks - the Dictionary XML is split across them.
            var xmlBuilder = new StringBuilder();
            var foundXmlData = false;

            // Variable-length strings are split into 255-char chunks, each on its own line with
            // its own group code (303 for subsequent lines). Keep collecting until the next entity marker (0).
            for (int j = i + 1; j < Math.Min(i + 1000, lines.Length - 1); j += 2)
            {
                var code = lines[j].Trim();
                // Keep the trailing spaces - they matter, the 255-char chunks put word boundaries at
                // chunk edges and they get lost if we trim the full line.
                var value = j + 1 < lines.Length ? lines[j + 1].TrimEnd('\r') : "";
                var valueTrimmed = value.Trim();

                // A code-0 line ends the block only when its value starts with a non-digit and is
                // not GEODATA itself, so "0" followed by a numeric value is treated as ordinary
                // data rather than a new entity.
                if (code == "0" && !string.IsNullOrEmpty(valueTrimmed) && !char.IsDigit(valueTrimmed[0]) && valueTrimmed != GeoDataMarker)
                {
                    break;
                }

                if (code == "303" || code == "301")
                {
                    // DXF escapes special characters - convert ^J back to newline if present
                    value = value.Replace("^J", "\n");
                    xmlBuilder.Append(value);
                    foundXmlData = true;
                }
            }

            // Every GEODATA line is tried in turn; a block whose XML fails to parse falls through
            // to the next GEODATA occurrence instead of stopping the search.
            if (foundXmlData)
            {
                var xmlContent = xmlBuilder.ToString().Trim();

                if (!string.IsNullOrEmpty(xmlContent) && xmlContent.Contains("<Dictionary"))
                {
                    var parsed = ParseCrsDictionaryXml(xmlContent);
                    if (parsed != null)
                    {
                        return parsed;
                    }
                }
                else
                {
                    _logger.LogWarning("DXF GEODATA contained group 301/303 XML chunks but no <Dictionary> element was found");
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Extracts CRS information from GEODATA reference point coordinates.
    /// Some DXF files store reference points with both projected coordinates (code 10, 20)
    /// and corresponding geographic/longitude-latitude coordinates (code 11, 21).
    /// This gives us both the projected coordinate value and the WGS84 geographic location,
    /// which can help identify the zone.
    /// </summary>
    private ExtractedCrsInfo? ExtractCrsFromGeoDataReferencePoints(string fileContent)
    {
        var lines = fileContent.Split('\n');

        for (int i = 0; i < lines.Length; i++)
        {
            var geoDataName = lines[i].Trim();
            if (geoDataName != GeoDataMarker)
            {
                continue;
            }

            // Within this GEODATA block, look for reference point coordinates
            double? projectedX = null, projectedY = null;
            double? geoLon = null, geoLat = null;

            // Same (code, value) pairing and end-of-block rule as the Dictionary scan, with a
            // shorter window of about 100 pairs.
            for (int j = i + 1; j < Math.Min(i + 200, lines.Length - 1); j += 2)
            {
                var code = lines[j].Trim();
                var value = j + 1 < lines.Length ? lines[j + 1].Trim() : "";

                // Detect end of GEODATA block (next entity)
                if (code == "0" && !string.IsNullOrEmpty(value) && !char.IsDigit(value[0]) && value != GeoDataMarker)
                {
                    break;
                }

                // Collect projected coordinates (10, 20) and geographic coordinates (11, 21)
                if (code == "10" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
                {
                    projectedX = x;
                }
                else if (code == "20" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    projectedY = y;
                }
                else if (code == "11" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
                {
                    geoLon = lon;
                }
                else if (code == "21" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat))
                {
                    geoLat = lat;
                }

                // If we have all four, we can infer the projection
                if (projectedX.HasValue && projectedY.HasValue && geoLon.HasValue && geoLat.HasValue)
                {
                    var inferred = InferCrsFromReferencePoints(projectedX.Value, projectedY.Value, geoLon.Value, geoLat.Value);
                    if (inferred != null)
                    {
                        return inferred;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Infers the CRS from a reference point that has both projected coordinates and WGS84 geographic coordinates.
    /// This is powerful because we know the exact WGS84 location, which helps identify the projection zone.
    /// </summary>
    private ExtractedCrsInfo? InferCrsFromReferencePoints(
        double projectedX, double projectedY,
        double geographicLongitude, double geographicLatitude)
    {
        // Validate geographic coordinates are in WGS84 range
        if (geographicLongitude < -180 || geographicLongitude > 180 ||
            geographicLatitude < -90 || geographicLatitude > 90)
        {
            _logger.LogWarning("GEODATA reference point geographic coordinates out of range: lon={Longitude}, lat={Latitude}",
                geographicLongitude, geographicLatitude);
            return null;
        }

        // Check if this looks like a UTM coordinate system (the common case)
        var looksLikeUtm = projectedX >= 100000 && projectedX <= 900000; // Typical UTM easting range
        if (!looksLikeUtm)
        {
            return null;
        }

        return InferUtmFromReferencePoints(geographicLongitude, geographicLatitude);
    }

    /// <summary>
    /// Infers UTM CRS from a reference point (projected coordinates + geographic WGS84 coordinates).
    /// This uses the WGS84 location to precisely determine the UTM zone.
    /// </summary>
    private static ExtractedCrsInfo? InferUtmFromReferencePoints(
        double geographicLongitude, double geographicLatitude)
    {
        // Determine UTM zone from longitude
        // Zone = floor((longitude + 180) / 6) + 1
        var utmZone = (int)Math.Floor((geographicLongitude + 180) / 6) + 1;

        // Clamp to valid zone range
        if (utmZone < 1) utmZone = 1;
        // Longitude exactly 180 yields zone 61 from the formula; the clamp folds it into 60. The
        // lower clamp cannot trigger after the range check above but keeps the result valid.
        if (utmZone > 60) utmZone = 60;

        // Determine hemisphere from latitude
        var isNorth = geographicLatitude >= 0;

        // EPSG code: North = 326XX, South = 327XX where XX = zone (01-60)
        var epsgCode = isNorth ? (32600 + utmZone) : (32700 + utmZone);

        // Construct a WKT-like name (we don't have actual WKT but this helps identify the CRS)
        var datumName = "WGS 84"; // Most common for DXF files
        var wktName = $"{datumName} / UTM zone {utmZone}{(isNorth ? "N" : "S")}";

        return new ExtractedCrsInfo(
            Wkt: null,
            EpsgCode: epsgCode,
            CrsName: wktName);
    }

    /// <summary>
    /// Parses a GEODATA XML Dictionary block (the CoordRF UTM information) and extracts the CRS name,
    /// and any EPSG code that is explicitly declared.
    /// </summary>
    private ExtractedCrsInfo? ParseCrsDictionaryXml(string xmlContent)
    {
        try
        {
            // Some DXF writers append a few extra characters after the closing tag (word-boundary
            // padding in the 255-char chunks), so cut anything after the last closing Dictionary tag.
            var lastCloseTag = xmlContent.LastIndexOf("</Dictionary>", StringComparison.OrdinalIgnoreCase);
            // Using > 0 rather than >= 0 means a tag at index 0 is ignored;
            // Contains("<Dictionary") upstream ensures real content starts first.
            if (lastCloseTag > 0)
            {
                xmlContent = xmlContent[..(lastCloseTag + "</Dictionary>".Length)];
            }

            var doc = XDocument.Parse(xmlContent);
            // Elements are looked up in the root's default namespace, so a document that puts CRS
            // elements under a prefixed namespace finds nothing and yields null.
            var ns = doc.Root?.GetDefaultNamespace() ?? XNamespace.None;

            var projectedCrs = doc.Descendants(ns + "ProjectedCoordinateSystem").FirstOrDefault();
            var geographicCrs = doc.Descendants(ns + "GeographicCoordinateSystem").FirstOrDefault();
            // A projected CRS wins over a geographic one when both are present, and only the
            // projected one is fed to UTM inference below.
            var crsElement = projectedCrs ?? geographicCrs;

            string? crsName = null;
            string? alias = null;
            int? epsgCode = null;

            if (crsElement != null)
            {
                alias = crsElement.Attribute("id")?.Value;
                crsName = crsElement.Element(ns + "Name")?.Value ?? alias;
            }

            // Look for a readable EPSG alias on the CRS definition. Some files provide this as a
            // plain-text namespace value such as "EPSG:32612" instead of supplying raw WKT.
            foreach (var aliasElement in doc.Descendants(ns + "Alias"))
            {
                var type = aliasElement.Attribute("type")?.Value;
                var objectId = aliasElement.Attribute("id")?.Value;
                var objectNamespace = aliasElement.Element(ns + "Namespace")?.Value;
                var objectIdRef = aliasElement.Element(ns + "ObjectId")?.Value;

                // Only accept an alias that actually points at this CRS, and whose code is a
                // numeric EPSG code - never fall through to the alias text, which is a vendor
                // identifier and not a valid SRID.
                if (type == "CoordinateSystem" &&
                    objectNamespace?.Contains("EPSG", StringComparison.OrdinalIgnoreCase) == true &&
                    objectIdRef == alias &&
                    int.TryParse(objectId, out var parsed))
                {
                    epsgCode = parsed;
                    break;
                }
            }

            // No literal EPSG code in the GEODATA. For GEODATA files that describe a UTM projection
            // we can usually still infer the correct code (e.g. 32614 for WGS 84 / UTM zone 14N)
            // from the projection parameters so DXFs can be imported directly.
            if (epsgCode == null && projectedCrs != null)
            {
                epsgCode = TryInferUtmEpsgFromXml(projectedCrs, ns);
            }

            // A name alone is enough to return; Detect then reports it as High confidence even
            // with no EPSG code, because Detect only checks EpsgCode for the non-WKT branch...
            // actually Detect falls through to local/guessing when EpsgCode is null, since its
            // second branch requires EpsgCode.HasValue.
            if (epsgCode != null || !string.IsNullOrEmpty(crsName))
            {
                return new ExtractedCrsInfo(null, epsgCode, crsName);
            }

            _logger.LogWarning("Parsed GEODATA <Dictionary> XML but could not extract either an EPSG code or a CRS name");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse GEODATA <Dictionary> XML; falling back to other CRS detection methods");
        }

        return null;
    }

    /// <summary>
    /// Attempts to derive an EPSG code (WGS 84-based UTM) from the ProjectedCoordinateSystem
    /// element of a parsed GEODATA Dictionary. Returns null if it does not describe a recognizable
    /// WGS 84 UTM projection.
    /// </summary>
    private int? TryInferUtmEpsgFromXml(XElement projectedCrs, XNamespace ns)
    {
        try
        {
            var conversion = projectedCrs.Element(ns + "Conversion");
            var projection = conversion?.Element(ns + "Projection");
            if (projection == null)
            {
                return null;
            }

            var operationMethodId = projection.Element(ns + "OperationMethodId")?.Value;
            // Either substring is enough; a null OperationMethodId fails both checks and returns
            // null.
            if (operationMethodId?.Contains("Transverse Mercator", StringComparison.OrdinalIgnoreCase) != true &&
                operationMethodId?.Contains("UTM", StringComparison.OrdinalIgnoreCase) != true)
            {
                return null;
            }

            int? zone = null;
            // Hemisphere defaults to north when no Hemisphere parameter is present; any value <= 0
            // means south.
            var isNorthern = true;

            foreach (var param in projection.Elements(ns + "ParameterValue"))
            {
                var paramName = param.Element(ns + "OperationParameterId")?.Value;
                var intValue = param.Element(ns + "IntegerValue")?.Value;

                if (paramName?.Contains("Zone", StringComparison.OrdinalIgnoreCase) == true &&
                    int.TryParse(intValue, out var z))
                {
                    zone = z;
                }
                else if (paramName?.Contains("Hemisphere", StringComparison.OrdinalIgnoreCase) == true &&
                         int.TryParse(intValue, out var hemisphere))
                {
                    isNorthern = hemisphere > 0;
                }
            }

            var datumId = projectedCrs.Element(ns + "DatumId")?.Value;
            var isWgs84 = datumId?.Contains("WGS84", StringComparison.OrdinalIgnoreCase) == true ||
                          datumId?.Contains("WGS 84", StringComparison.OrdinalIgnoreCase) == true;

            // Example: zone 14, northern, datum containing "WGS84" gives 32614. Zone is
            // range-checked here because it comes straight from the file.
            if (zone != null && zone is >= 1 and <= 60 && isWgs84)
            {
                return isNorthern
                    ? (32600 + (int)zone)
                    : (32700 + (int)zone);
            }

            _logger.LogWarning("GEODATA XML described a UTM projection but the zone/datum could not be resolved (zone={Zone}, isWgs84={IsWgs84})", zone, isWgs84);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to infer UTM EPSG from GEODATA XML; falling back to other CRS detection methods");
        }

        return null;
    }

    /// <summary>
    /// Tries to extract an EPSG code from WKT.
    /// </summary>
    private static int? TryExtractEpsgFromWkt(string wkt)
    {
        // WKT ends with AUTHORITY["EPSG","XXXXX"] for projected coordinate systems
        var authorityIndex = wkt.LastIndexOf("AUTHORITY[\"EPSG\",\"", StringComparison.OrdinalIgnoreCase);
        if (authorityIndex < 0)
        {
            return null;
        }

        var start = authorityIndex + "AUTHORITY[\"EPSG\",\"".Length;
        var end = wkt.IndexOf('"', start);
        if (end < 0)
        {
            return null;
        }

        var epsgStr = wkt[start..end];
        if (int.TryParse(epsgStr, out var epsg))
        {
            return epsg;
        }

        return null;
    }

    /// <summary>
    /// Tries to extract the CRS name from WKT.
    /// </summary>
    private static string? TryExtractNameFromWkt(string wkt)
    {
        // WKT starts with PROJCS["Name",...
        var start = wkt.IndexOf('"');
        if (start < 0)
        {
            return null;
        }

        var end = wkt.IndexOf('"', start + 1);
        if (end < 0)
        {
            return null;
        }

        return wkt[(start + 1)..end];
    }

    /// <summary>
    /// Extracts the drawing UNITS value from DXF header variables.
    /// Looks for $INSUNITS which specifies the drawing's unit of measurement.
    /// </summary>
    private static int ExtractInsUnits(string fileContent)
    {
        var hdrVariableName = "$INSUNITS";
        var headerIndex = fileContent.IndexOf(hdrVariableName, StringComparison.Ordinal);
        if (headerIndex < 0)
        {
            // 0 doubles as the DXF "unitless" value, so a missing header and an explicit unitless
            // drawing are treated alike.
            return 0; // Unknown
        }

        // Only the 100 characters after $INSUNITS are scanned, enough for the following code/value
        // pair; the first "70" code in that window wins.
        var lines = fileContent[headerIndex..Math.Min(headerIndex + 100, fileContent.Length)].Split('\n');
        for (int i = 1; i < lines.Length - 1; i++)
        {
            if (lines[i].Trim() == "70" && int.TryParse(lines[i + 1].Trim(), out var units))
            {
                return units;
            }
        }

        return 0; // Unknown
    }

    /// <summary>
    /// Checks if the given $INSUNITS value corresponds to a real-world physical distance unit
    /// rather than an abstract/unitless drawing.
    /// </summary>
    private static bool IsPhysicalDistanceUnit(int insUnits)
    {
        // Returns false for 0 and for codes not listed, so those drawings can still be read as
        // WGS84 when their values fit the geographic range.
        return insUnits switch
        {
            1 or 2 or 3 or 4 or 5 or 6 or 7 or 8 or 9 or 10 => true,
            14 or 15 or 16 => true,
            21 or 22 or 23 or 24 => true,
            _ => false
        };
    }

    /// <summary>
    /// Checks if coordinates appear to be a local/arbitrary coordinate system.
    /// Local CAD systems often have origins near (0,0) with modest extents.
    /// </summary>
    private bool IsLocalCoordinateSystem((double MinX, double MaxX, double MinY, double MaxY) bounds)
    {
        // Local coordinate systems typically:
        // - Have origin near (0, 0)
        // - Have reasonable extents (not world-spanning)
        // - Are entirely within a small range

        var minX = Math.Abs(bounds.MinX);
        var minY = Math.Abs(bounds.MinY);
        var rangeX = bounds.MaxX - bounds.MinX;
        var rangeY = bounds.MaxY - bounds.MinY;

        // If coordinates are very close to zero, likely local
        var nearOrigin = minX < 1000 && minY < 1000;

        // If range is small (less than 10km), likely local
        var smallRange = rangeX < 10000 && rangeY < 10000;

        // If the maximum coordinates also stay within a small distance of the origin
        var notGeographic = Math.Abs(bounds.MaxX) < 10000 && Math.Abs(bounds.MaxY) < 10000;

        // All three must hold. Example: bounds (0..5000, 0..3000) is local; (500000..505000, ...)
        // fails nearOrigin and goes on to guessing. Checked before GuessFromCoordinates, so small
        // drawings near the origin never reach the WGS84 test.
        if (nearOrigin && smallRange && notGeographic)
        {
            _logger.LogDebug("Local CRS detection: origin ({MinX}, {MinY}), range ({RangeX}, {RangeY})",
                bounds.MinX, bounds.MinY, rangeX, rangeY);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Guesses the CRS based on coordinate value ranges.
    /// </summary>
    /// <param name="drawingUnits">
    /// Unit type from $INSUNITS (0 = unitless or unknown).
    /// Used to disambiguate local CAD coordinates (which may coincidentally fall in the WGS84
    /// numeric range) from true geographic coordinates.
    /// </param>
    private CrsDetectionResult GuessFromCoordinates((double MinX, double MaxX, double MinY, double MaxY) bounds, int drawingUnits)
    {
        var rangeX = bounds.MaxX - bounds.MinX;
        var rangeY = bounds.MaxY - bounds.MinY;

        // WGS84 geographic coordinates
        if (bounds.MinX >= -180 && bounds.MaxX <= 180 && bounds.MinY >= -90 && bounds.MaxY <= 90)
        {
            // Sanity check: range should be reasonable for geographic coordinates
            if (rangeX <= 360 && rangeY <= 180)
            {
                // When $INSUNITS specifies a real physical distance unit, the drawing is local
                // even though the values fall in the geographic range.
                if (IsPhysicalDistanceUnit(drawingUnits))
                {
                    _logger.LogInformation("Coordinates in WGS84 range but drawing units are physical ({Units}) — " +
                        "treating as local", drawingUnits);
                    return new CrsDetectionResult(
                        Wkt: null,
                        SuggestedEpsg: null,
                        SuggestedName: null,
                        Confidence: CrsConfidence.Unknown,
                        IsLocalCoordinateSystem: true);
                }

                _logger.LogInformation("Coordinates appear to be WGS84 geographic");
                return new CrsDetectionResult(
                    Wkt: null,
                    SuggestedEpsg: 4326,
                    SuggestedName: "WGS 84",
                    Confidence: CrsConfidence.High,
                    IsLocalCoordinateSystem: false);
            }
        }

        // UTM coordinates (typical range: easting 0-1,000,000, northing 0-10,000,000)
        if (bounds.MinX >= 100000 && bounds.MaxX <= 900000 && bounds.MinY >= 0 && bounds.MaxY <= 10000000)
        {
            _logger.LogInformation("Coordinates appear to be UTM");
            return new CrsDetectionResult(
                Wkt: null,
                SuggestedEpsg: null, // Zone unknown
                SuggestedName: "UTM (zone unknown)",
                Confidence: CrsConfidence.Medium,
                IsLocalCoordinateSystem: false);
        }

        // Web Mercator (typical range: ±20,000,000)
        if (bounds.MinX >= -20000000 && bounds.MaxX <= 20000000 && bounds.MinY >= -20000000 && bounds.MaxY <= 20000000)
        {
            // Within ±20,000,000 any X beyond ±180 counts as Web Mercator, so this also catches
            // projected data in other systems that was not classified above.
            if (Math.Abs(bounds.MinX) > 180 || Math.Abs(bounds.MaxX) > 180)
            {
                _logger.LogInformation("Coordinates appear to be Web Mercator");
                return new CrsDetectionResult(
                    Wkt: null,
                    SuggestedEpsg: 3857,
                    SuggestedName: "WGS 84 / Pseudo-Mercator",
                    Confidence: CrsConfidence.Medium,
                    IsLocalCoordinateSystem: false);
            }
        }

        // Projected coordinates (some systems like State Plane) have large feet-based values
        // Check for large coordinate ranges that don't fit WGS84 or UTM
        if (bounds.MinX > 0 && bounds.MinY > 0)
        {
            var maxCoord = Math.Max(bounds.MaxX, bounds.MaxY);

            // If max coordinate is very large, likely a projected CRS with non-meter units
            if (maxCoord > 100000)
            {
                _logger.LogInformation("Coordinates might be State Plane or similar projected system");
                return new CrsDetectionResult(
                    Wkt: null,
                    SuggestedEpsg: null,
                    SuggestedName: "Unknown projected CRS (possibly State Plane)",
                    Confidence: CrsConfidence.Low,
                    IsLocalCoordinateSystem: false);
            }
        }

        _logger.LogWarning("Could not guess CRS from coordinates: ({MinX}, {MinY}) to ({MaxX}, {MaxY})",
            bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY);

        return new CrsDetectionResult(
            Wkt: null,
            SuggestedEpsg: null,
            SuggestedName: null,
            Confidence: CrsConfidence.Unknown,
            IsLocalCoordinateSystem: false);
    }

    /// <summary>
    /// Result of CRS detection from a DXF file.
    /// </summary>
    public record CrsDetectionResult(
        string? Wkt,
        int? SuggestedEpsg,
        string? SuggestedName,
        CrsConfidence Confidence,
        bool IsLocalCoordinateSystem);

    /// <summary>
    /// Confidence level of CRS detection.
    /// </summary>
    public enum CrsConfidence
    {
        /// <summary>
        /// High confidence - WKT found or well-known coordinate ranges.
        /// </summary>
        High,

        /// <summary>
        /// Medium confidence - UTM or similar known range.
        /// </summary>
        Medium,

        /// <summary>
        /// Low confidence - Unusual coordinate range, may be projected.
        /// </summary>
        Low,

        /// <summary>
        /// Unknown - Could not determine from available information.
        /// </summary>
        Unknown
    }

    /// <summary>
    /// Extracted CRS information from DXF file.
    /// </summary>
    private record ExtractedCrsInfo(string? Wkt, int? EpsgCode, string? CrsName);
}
