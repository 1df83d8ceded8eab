using System;
using System.Globalization;
using System.Threading.Tasks;

using DorneBex.Gis.CoordinateSystems;

using Microsoft.Extensions.Logging;

using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import.Dxf;

/// <summary>
///     Resolves the CRS for DXF file import.
/// </summary>
/// <remarks>
///     <para>
///         Orchestrates automatic detection from file content using
///         <see cref="DxfCrsDetector" /> and user interaction to resolve
///         medium/low confidence detections or local coordinate systems.
///     </para>
/// </remarks>
public static class DxfCrsResolver
{
    /// <summary>
    ///     Gets the error message for local coordinate system detection.
    /// </summary>
    public const string LocalCoordinateSystemMessage =
        "This DXF file appears to use a local coordinate system without georeferencing. " +
        "Files with a known coordinate reference system (like UTM or State Plane) are required. " +
        "Please re-export the file with proper georeferencing from your CAD software.";

    /// <summary>
    ///     Detects the CRS from the file content.
    /// </summary>
    /// <param name="fileContent">The DXF file content.</param>
    /// <param name="bounds">The file's geometry bounds as (MinX, MaxX, MinY, MaxY).</param>
    /// <param name="spatialReferenceServices">The spatial reference services for database lookups.</param>
    /// <param name="logger">The logger.</param>
    /// <returns>
    ///     A tuple containing:
    ///     <list type="bullet">
    ///         <item><description><c>CoordinateSystem</c>: The detected CRS, or null if local coordinates</description></item>
    ///         <item><description><c>IsLocalCoordinateSystem</c>: True if local coordinate system detected</description></item>
    ///     </list>
    /// </returns>
    public static async Task<(CoordinateSystem? CoordinateSystem, bool IsLocalCoordinateSystem)> DetectAsync(
        string fileContent,
        (double MinX, double MaxX, double MinY, double MaxY) bounds,
        ISpatialReferenceServices spatialReferenceServices,
        ILogger logger)
    {
        var detector = new DxfCrsDetector(logger);
        var detection = detector.Detect(fileContent, bounds);

        // Local coordinates return before any lookup, so a null system is only paired with true
        // here; with false, null means a high-confidence result was not reached or could not be
        // resolved.
        if (detection.IsLocalCoordinateSystem)
        {
            return (null, true);
        }

        // No user interaction happens on this path, so medium and low confidence always yield
        // null.
        var result = await ResolveHighConfidenceAsync(detection, spatialReferenceServices, logger)
            .ConfigureAwait(false);
        return (result, false);
    }

    /// <summary>
    ///     Resolves the CRS for DXF import, using detection with user override capability.
    /// </summary>
    /// <param name="fileContent">The DXF file content.</param>
    /// <param name="bounds">The file's geometry bounds as (MinX, MaxX, MinY, MaxY).</param>
    /// <param name="userInteraction">The user interaction service.</param>
    /// <param name="spatialReferenceServices">The spatial reference services for database lookups.</param>
    /// <param name="logger">The logger.</param>
    /// <returns>
    ///     The resolved coordinate system, or <c>null</c> if:
    ///     <list type="bullet">
    ///         <item><description>Local coordinate system detected (an error is shown to the user)</description></item>
    ///         <item><description>User cancels the import dialog</description></item>
    ///     </list>
    /// </returns>
    public static async Task<CoordinateSystem?> ResolveAsync(
        string fileContent,
        (double MinX, double MaxX, double MinY, double MaxY) bounds,
        IDxfImportUserInteraction userInteraction,
        ISpatialReferenceServices spatialReferenceServices,
        ILogger logger)
    {
        var detector = new DxfCrsDetector(logger);
        var detection = detector.Detect(fileContent, bounds);

        // Check for local coordinate system
        if (detection.IsLocalCoordinateSystem)
        {
            // Show error directly - user cannot proceed without a valid CRS
            await userInteraction.ShowError(
                LocalCoordinateSystemMessage,
                "Local Coordinate System Detected").ConfigureAwait(false);

            // Null here is indistinguishable to the caller from a user cancel; the error dialog
            // has already been shown.
            return null;
        }

        // For high confidence detections, resolve directly without user interaction
        var highConfidenceResult = await ResolveHighConfidenceAsync(
            detection, spatialReferenceServices, logger).ConfigureAwait(false);

        // A non-null result skips the dialog entirely; the user never sees or overrides a
        // high-confidence match.
        if (highConfidenceResult is not null)
        {
            return highConfidenceResult;
        }

        // For medium/low confidence or when resolution fails, ask the user with the suggestion
        return await userInteraction.ResolveCoordinateSystem(
            detection.SuggestedEpsg,
            detection.SuggestedName,
            detection.Confidence).ConfigureAwait(false);
    }

    /// <summary>
    ///     Attempts to resolve high-confidence detections directly without user interaction.
    /// </summary>
    /// <returns>
    ///     The resolved coordinate system, or <c>null</c> if the detection is not high confidence
    ///     or the CRS could not be resolved from the detected values.
    /// </returns>
    private static async Task<CoordinateSystem?> ResolveHighConfidenceAsync(
        DxfCrsDetector.CrsDetectionResult detection,
        ISpatialReferenceServices spatialReferenceServices,
        ILogger logger)
    {
        // Medium and low confidence return null here so the caller falls through to asking the
        // user.
        if (detection.Confidence != DxfCrsDetector.CrsConfidence.High)
        {
            return null;
        }

        // Try WKT first
        if (!string.IsNullOrEmpty(detection.Wkt))
        {
            try
            {
                // Embedded WKT takes priority over the EPSG suggestion; a parse failure is logged
                // and then the EPSG code is tried.
                var factory = new CoordinateSystemFactory();
                return factory.CreateFromWkt(detection.Wkt);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to parse WKT from file");
                // Fall through to try EPSG lookup
            }
        }

        // Fall back to EPSG lookup
        if (detection.SuggestedEpsg.HasValue)
        {
            try
            {
                // A null result from the lookup is not logged and falls through to return null,
                // same as an exception.
                var cs = await spatialReferenceServices.Directory
                    .LookupCoordinateSystem(
                        detection.SuggestedEpsg.Value,
                        SpatialReferenceAuthority.Epsg)
                    .ConfigureAwait(false);

                if (cs is not null)
                {
                    logger.LogInformation(
                        "Loaded CRS from EPSG database: {Epsg}",
                        detection.SuggestedEpsg.Value);
                    return cs;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to load EPSG:{Epsg} from database", detection.SuggestedEpsg.Value);
            }
        }

        // Null covers both "not high confidence" and "high confidence but unresolvable"; callers
        // cannot tell these apart.
        return null;
    }

    /// <summary>
    ///     Reads geometry bounds from DXF header $EXTMIN/$EXTMAX variables.
    /// </summary>
    /// <param name="fileContent">The DXF file content.</param>
    /// <returns>A tuple of (MinX, MaxX, MinY, MaxY), or zeros if not found.</returns>
    public static (double MinX, double MaxX, double MinY, double MaxY) GetBoundsFromHeader(string fileContent)
    {
        // Missing $EXTMIN or $EXTMAX leaves that corner at 0, e.g. only $EXTMAX found gives (0,
        // maxX, 0, maxY).
        double minX = 0, maxX = 0, minY = 0, maxY = 0;

        // Find $EXTMIN section
        var extMinIndex = fileContent.IndexOf("$EXTMIN", StringComparison.Ordinal);
        if (extMinIndex >= 0)
        {
            minX = ExtractGroupCodeDouble(fileContent, extMinIndex, 10);
            minY = ExtractGroupCodeDouble(fileContent, extMinIndex, 20);
        }

        // Find $EXTMAX section
        var extMaxIndex = fileContent.IndexOf("$EXTMAX", StringComparison.Ordinal);
        if (extMaxIndex >= 0)
        {
            maxX = ExtractGroupCodeDouble(fileContent, extMaxIndex, 10);
            maxY = ExtractGroupCodeDouble(fileContent, extMaxIndex, 20);
        }

        return (minX, maxX, minY, maxY);
    }

    private static double ExtractGroupCodeDouble(string content, int startIndex, int groupCode)
    {
        // Look for the group code and value in the next ~300 characters
        var searchEnd = Math.Min(startIndex + 300, content.Length);
        // The window starts at the $EXTMIN/$EXTMAX name and is capped at 300 characters or the end
        // of content, so a value beyond it reads as 0. If the group code is absent from this
        // variable's own lines, the search can pick up the same code from the next header
        // variable.
        var section = content[startIndex..searchEnd];
        // Splitting on '\n' only leaves a trailing '\r' on CRLF files; the Trim calls below remove
        // it so "10\r" still matches code "10".
        var lines = section.Split('\n');

        var code = groupCode.ToString();
        // Stops one short of the end because each match reads the following line as its value; a
        // code on the last line of the window is ignored.
        for (var i = 0; i < lines.Length - 1; i++)
        {
            // Matches the first line equal to the code and takes the next line only if it parses
            // as a double, otherwise keeps scanning; parsing uses the invariant culture so
            // "1234.5" reads the same on any locale.
            if (lines[i].Trim() == code)
            {
                var valueStr = lines[i + 1].Trim();
                if (double.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
                {
                    return val;
                }
            }
        }

        // Zero doubles as "not found", so a real coordinate of 0 and a missing value cannot be
        // told apart.
        return 0;
    }
}
