using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Gnss.Plugin;
using DorneBex.Core.IO;
using DorneBex.Core.Units;
using DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile;
using DorneBex.DataSync.IO.External.NetTopologySuite.IO.ShapeFile.Dbase;
using DorneBex.Gis;
using DorneBex.Gis.Geometry;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Units;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using ProjNet.IO.CoordinateSystems;
using System.Globalization;
using Unit = DorneBex.Core.Units.Unit;

namespace ELBELIA.Alta.Storage.DataSync;

/// <summary>
///     Imports a map from a Shape file.
/// </summary>
public class ShpMapImporter
{
    /// <summary>
    /// Name of the shape file attribute for alley length.
    /// </summary>
    private static readonly string[] AlleyLengthAttributeNames = { "alley_leng" };

    /// <summary>
    /// Name of the shape file attribute for field region.
    /// </summary>
    private static readonly string[] FieldRegionAttributeNames = { "group_id", "trialid", "set_id" };

    /// <summary>
    /// Name of the shape file attribute for field region name.
    /// </summary>
    private static readonly string[] FieldRegionNameAttributeNames = { "name" };

    /// <summary>
    /// Name of the shape file attribute for has stacked plots.
    /// </summary>
    private static readonly string[] HasStackedPlotsAttributeNames = { };

    /// <summary>
    /// Name of the shape file attribute for plot length.
    /// </summary>
    private static readonly string[] PlotLengthAttributeNames = { "plot_lengt", "plot_len" };

    /// <summary>
    /// Name of the shape file attribute for plots per stack.
    /// </summary>
    private static readonly string[] PlotsPerStackAttributeNames = { };

    /// <summary>
    /// Name of the shape file attribute for plot width.
    /// </summary>
    private static readonly string[] PlotWidthAttributeNames = { "plot_width", "plot_wid" };

    /// <summary>
    /// Name of the shape file attribute for repetitive ID.
    /// </summary>
    private static readonly string[] RepetitiveIdAttributeNames = { "repetitive" };

    /// <summary>
    /// Name of the shape file attribute for rows per plot.
    /// </summary>
    private static readonly string[] RowsPerPlotAttributeNames = { "rows_per_p" };

    /// <summary>
    /// Name of the shape file attributes for plot range coordinate.
    /// </summary>
    private static readonly string[] RangeAttributeNames = { "range" };

    /// <summary>
    /// Name of the shape file attributes for plot row coordinate.
    /// </summary>
    private static readonly string[] RowAttributeNames = { "row", "column" };

    /// <summary>
    /// Name of the shape file attribute for stack alley length.
    /// </summary>
    private static readonly string[] StackAlleyLengthAttributeNames = { };

    /// <summary>
    /// Name of the shape file attribute for units.
    /// </summary>
    private static readonly string[] UnitsAttributeNames = { "uom" };

    private readonly ILogger<ShpMapImporter> _logger;

    /// <summary>
    /// This stays null until a file has been read. Once set, Import and ExtractMapInfo use it
    /// without reading again.
    /// </summary>
    private Dictionary<string, IList<IFeature>>? _fieldRegions;

    /// <summary>
    ///     Creates a new <see cref="ShpMapImporter" />.
    /// </summary>
    /// <param name="logger">An <see cref="ILogger{TCategoryName}" />.</param>
    public ShpMapImporter(ILogger<ShpMapImporter> logger)
    {
        _logger = logger.ThrowIfNull(nameof(logger));
    }

    /// <summary>
    ///     Gets a list of the field region group IDs in the file and their corresponding name property value.
    /// </summary>
    public IReadOnlyDictionary<string, string>? FieldRegionGroupNameAndIds =>
        _fieldRegions?
            .ToDictionary(PrependGroupNameToGroupId, pair => pair.Key);

    /// <summary>
    ///     Reads the specified shape file.
    /// </summary>
    /// <param name="filePath">The file path to read from.</param>
    /// <param name="cancellationToken">Provides a token to cancel the operation.</param>
    /// <returns>A task that completes when the file is read.</returns>
    public async Task ReadFile(FilePath filePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var (mathTransform, coordinateSystemFailureMessage) = await ResolveTransform(filePath).ConfigureAwait(false);
        if (coordinateSystemFailureMessage != null)
        {
            // Aborting in the prompt faults the task with an IOException, so reading stops here.
            // Choosing WGS84 goes on with no transform, and coordinates are used as stored.
            await PromptForCoordinateSystem(coordinateSystemFailureMessage).ConfigureAwait(true);
        }

        // The reader is disposed when the method exits, including when cancellation throws partway
        // through.
        using var shp = Shapefile.CreateDataReader(filePath.FullPath, new GeometryFactory());
        var header = shp.DbaseHeader;

        // Extract the field region rows from the shape file.
        var fieldRegions = new Dictionary<string, IList<IFeature>>();
        while (shp.Read())
        {
            var geometry = shp.Geometry;
            if (mathTransform != null)
            {
                // The geometry is reprojected in place before it is wrapped in a feature, so every
                // stored feature holds WGS84 coordinates when a transform exists.
                TransformGeometry(geometry, mathTransform);
            }

            var attributes = new AttributesTable();
            for (var i = 0; i < header.NumFields; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Field names are lowercased so they match the lowercase names in the attribute
                // name lists above.
                var name = header.Fields[i].Name.ToLowerInvariant();
                // Column 0 of ShapefileDataReader is the geometry, so dBase field i is read at i +
                // 1.
                var value = shp.GetValue(i + 1);

                // Make sure we don't have duplicate keys
                var duplicateCount = 2;
                // Repeated field names get a numeric suffix so no value is lost. For example,
                // fields "name", "name", "name" are stored as "name", "name_2" and "name_3".
                var key = name;
                while (attributes.Exists(key))
                {
                    // The initial field begins at index 2.
                    key = $"{name}_{duplicateCount++}";
                }

                attributes.Add(key, value);
            }

            // Find out which field region this row belongs to
            var fieldRegionId = GetOptionalAttributeValue(attributes, FieldRegionAttributeNames)?.ToString() ?? string.Empty;

            if (!fieldRegions.ContainsKey(fieldRegionId))
            {
                fieldRegions.Add(fieldRegionId, new List<IFeature>());
            }

            fieldRegions[fieldRegionId].Add(new Feature(geometry, attributes));
        }

        // The regions are published only after every row has been read, so a cancelled or failed
        // read leaves the previous value in place.
        _fieldRegions = fieldRegions;

        cancellationToken.ThrowIfCancellationRequested();
    }

    private static string PrependGroupNameToGroupId(KeyValuePair<string, IList<IFeature>> fieldRegion)
    {
        var groupId = fieldRegion.Key;
        // The display name is taken from the first feature of the region only. Every key maps to a
        // list with at least one feature, because a list is created only when a feature is added.
        var nameValue = GetOptionalAttributeValue(fieldRegion.Value[0].Attributes, FieldRegionNameAttributeNames);
        return nameValue != null
            ? $"{nameValue} ({groupId})"
            : groupId;
    }

    /// <summary>
    ///     Imports a map from the specified shape file.
    /// </summary>
    /// <param name="filePath">The file path to import from.</param>
    /// <param name="importGroupId">The group ID to import.</param>
    /// <param name="mapStorage">The map storage to import into.</param>
    /// <param name="progressNotifier">Receives import progress notifications.</param>
    /// <param name="cancellationToken">Provides a token to cancel the async operation.</param>
    /// <returns>A task that completes when the map is imported.</returns>
    public async Task Import(FilePath filePath, string importGroupId, IGeoMapStorage mapStorage,
        IProgressNotifier progressNotifier, CancellationToken cancellationToken)
    {
        // Read the file if it hasn't been read yet.
        if (_fieldRegions == null)
        {
            await ReadFile(filePath, cancellationToken).ConfigureAwait(true);
        }

        importGroupId ??= string.Empty;
        // The indexer throws KeyNotFoundException when the group ID is not among the regions read.
        // A null ID selects the rows that had no field region attribute.
        var fieldRegionFeatures = _fieldRegions![importGroupId];

        // Dimensions are worked out before the AB line because the AB line uses the alley length.
        var plotDimensions = ExtractPlotDimensions(fieldRegionFeatures);
        var stackedPlotsConfiguration = ExtractStackedPlotsConfiguration(fieldRegionFeatures);

        var fieldAbLine = ExtractFieldAbLine(fieldRegionFeatures, plotDimensions);

        // All writes for the region happen in one transaction, so a failure part way through does
        // not leave a partial map.
        await mapStorage.DoInTransaction(async t =>
        {
            // Save the field region.
            await mapStorage.SaveFieldRegion(new FieldRegion(fieldAbLine, plotDimensions)).ConfigureAwait(true);

            // Save rows per plot.
            await mapStorage.SaveRowsPerPlot(plotDimensions.RowsPerPlot).ConfigureAwait(true);

            // Save stacked plots configuration.
            await mapStorage.SetStackedPlotsConfiguration(stackedPlotsConfiguration).ConfigureAwait(true);

            // Cache the existing named identifiers and traits.
            var identifierNames = (await mapStorage.GetAllIdentifiers().ConfigureAwait(true))
                .Select(identifier => identifier.Name)
                .ToList();

            var traitNames = (await mapStorage.GetAllTraits().ConfigureAwait(true))
                .Select(trait => trait.Name)
                .ToList();

            var totalAttributeCount = fieldRegionFeatures.Sum(t => t.Attributes.Count);
            var savedAttributeCount = 0;

            foreach (var feature in fieldRegionFeatures)
            {
                var attributeNames = feature.Attributes.GetNames();
                var attributeValues = feature.Attributes.GetValues();

                // Find the range and row.
                var range = GetOptionalRangeValue(feature) ?? throw new InvalidOperationException(
                    string.Format(Properties.Resource.MissingShpFileAttributeErrorMessage, RangeAttributeNames.First()));
                var row = GetOptionalRowValue(feature) ?? throw new InvalidOperationException(
                    string.Format(Properties.Resource.MissingShpFileAttributeErrorMessage, RowAttributeNames.First()));
                var plotKey = new PlotKey(range, row);

                // Get the repetitive ID.
                var repetitiveId = GetOptionalRepetitiveId(feature);

                // Save the identifiers.
                t.ThrowIfCancellationRequested();
                for (var i = 0; i < feature.Attributes.Count; ++i)
                {
                    var valueString = attributeValues[i]?.ToString();
                    // Null values are skipped, so they are neither stored nor counted in the
                    // progress.
                    if (valueString == null)
                    {
                        continue;
                    }

                    // Save the attribute as an identifier, creating the identifier first if its name does not exist yet.
                    if (!identifierNames.Contains(attributeNames[i]))
                    {
                        // The identifier is created before any data is saved against its name.
                        await mapStorage.SaveIdentifier(new Identifier(attributeNames[i], DataType.String)).
                            ConfigureAwait(false);
                        identifierNames.Add(attributeNames[i]);
                    }

                    await mapStorage.SaveIdentifierData(valueString, new IdentifierDataKey(attributeNames[i], plotKey)).
                        ConfigureAwait(true);

                    progressNotifier.UpdateProgress(Progress.FromRatio(++savedAttributeCount, totalAttributeCount));
                }
            }
        }, cancellationToken).ConfigureAwait(true);

        progressNotifier.UpdateProgress(Progress.Complete);
    }

    /// <summary>
    ///     Gets the first non-null value of the attributes with the specified names or null if none of them has a value.
    /// </summary>
    /// <param name="attributes">The attributes.</param>
    /// <param name="attributeNames">The attribute names to search for.</param>
    /// <returns>The value of the attribute or null if none of the attributes with the specified names has a value.</returns>
    private static object? GetOptionalAttributeValue(IAttributesTable attributes, string[] attributeNames)
    {
        // The order of names sets the priority. For example, "group_id" wins over "trialid" when
        // both have values. An empty name list always yields null.
        return attributeNames.Select(attributes.GetOptionalValue).FirstOrDefault(value => value != null);
    }

    /// <summary>
    ///     Gets the repetitive ID or <see cref="RepetitiveId.None" /> if no attribute stores it.
    /// </summary>
    /// <param name="feature">The feature to retrieve the data from.</param>
    /// <returns>The repetitive ID or <see cref="RepetitiveId.None" /> if no attribute stores it.</returns>
    private RepetitiveId GetOptionalRepetitiveId(IFeature feature)
    {
        var value = GetOptionalAttributeValue(feature.Attributes, RepetitiveIdAttributeNames);
        // The value must be convertible by Convert.ToDateTime, otherwise a FormatException or
        // InvalidCastException is thrown.
        return value != null ? RepetitiveId.Create(Convert.ToDateTime(value)) : RepetitiveId.None;
    }

    /// <summary>
    ///     Gets the range value or <c>null</c> if no attribute stores it.
    /// </summary>
    /// <param name="feature">The feature to retrieve the data from.</param>
    /// <returns>The range value or <c>null</c> if no attribute stores it.</returns>
    private int? GetOptionalRangeValue(IFeature feature)
    {
        var value = GetOptionalAttributeValue(feature.Attributes, RangeAttributeNames);
        // A value that cannot be converted to an int throws, and it is not treated as missing.
        return value != null ? Convert.ToInt32(value) : null;
    }

    /// <summary>
    ///     Gets the row value or <c>null</c> if no attribute stores it.
    /// </summary>
    /// <param name="feature">The feature to retrieve the data from.</param>
    /// <returns>The row value or <c>null</c> if no attribute stores it.</returns>
    private int? GetOptionalRowValue(IFeature feature)
    {
        var value = GetOptionalAttributeValue(feature.Attributes, RowAttributeNames);
        return value != null ? Convert.ToInt32(value) : null;
    }

    /// <summary>
    ///     Gets the alley length or null if there is no alley length attribute in any feature.
    /// </summary>
    /// <param name="features">The features to get the attribute from.</param>
    /// <returns>The alley length or null if there is no alley length attribute in any feature.</returns>
    private double? GetFirstAlleyLength(IList<IFeature> features)
    {
        // Only the first feature that has a value is used. Later features are assumed to agree and
        // are not checked.
        foreach (var feature in features)
        {
            var value = GetOptionalAttributeValue(feature.Attributes, AlleyLengthAttributeNames);
            if (value != null)
            {
                return Convert.ToDouble(value);
            }
        }

        return null;
    }

    /// <summary>
    ///     Gets whether the field region has stacked plots or null if there is no has stacked plots attribute in any feature.
    /// </summary>
    /// <param name="features">The features to get the attribute from.</param>
    /// <returns>Whether the field region has stacked plots or null if there is no has stacked plots attribute in any feature.</returns>
    private bool? GetFirstHasStackedPlots(IList<IFeature> features)
    {
        foreach (var feature in features)
        {
            var value = GetOptionalAttributeValue(feature.Attributes, HasStackedPlotsAttributeNames);
            if (value != null)
            {
                return Convert.ToBoolean(value);
            }
        }

        return null;
    }

    /// <summary>
    ///     Gets the plot length or null if there is no plot length attribute in any feature.
    /// </summary>
    /// <param name="features">The features to get the attribute from.</param>
    /// <returns>The plot length or null if there is no plot length attribute in any feature.</returns>
    private double? GetFirstPlotLength(IList<IFeature> features)
    {
        foreach (var feature in features)
        {
            var value = GetOptionalAttributeValue(feature.Attributes, PlotLengthAttributeNames);
            if (value != null)
            {
                return Convert.ToDouble(value);
            }
        }

        return null;
    }

    /// <summary>
    ///     Gets the plot width or null if there is no plot width attribute in any feature.
    /// </summary>
    /// <param name="features">The features to get the attribute from.</param>
    /// <returns>The plot width or null if there is no plot width attribute in any feature.</returns>
    private double? GetFirstPlotWidth(IList<IFeature> features)
    {
        foreach (var feature in features)
        {
            var value = GetOptionalAttributeValue(feature.Attributes, PlotWidthAttributeNames);
            if (value != null)
            {
                return Convert.ToDouble(value);
            }
        }

        return null;
    }

    /// <summary>
    ///     Gets plots per stack or null if there is not plots per stack attribute in any feature.
    /// </summary>
    /// <param name="features">The features to get the attribute from.</param>
    /// <returns>Plots per stack or null if there is no plots per stack attribute in any feature.</returns>
    private int? GetFirstPlotsPerStack(IList<IFeature> features)
    {
        foreach (var feature in features)
        {
            var value = GetOptionalAttributeValue(feature.Attributes, PlotsPerStackAttributeNames);
            if (value != null)
            {
                return Convert.ToInt32(value);
            }
        }

        return null;
    }

    /// <summary>
    ///     Gets rows per plot or null if there is not rows per plot attribute in any feature.
    /// </summary>
    /// <param name="features">The features to get the attribute from.</param>
    /// <returns>Rows per plot or null if there is no rows per plot attribute in any feature.</returns>
    private int? GetFirstRowsPerPlot(IList<IFeature> features)
    {
        foreach (var feature in features)
        {
            var value = GetOptionalAttributeValue(feature.Attributes, RowsPerPlotAttributeNames);
            if (value != null)
            {
                return Convert.ToInt32(value);
            }
        }

        return null;
    }

    /// <summary>
    ///     Gets the stack alley length or null if there is no stack alley length attribute in any feature.
    /// </summary>
    /// <param name="features">The features to get the attribute from.</param>
    /// <returns>The stack alley length or null if there is no stack alley length attribute in any feature.</returns>
    private double? GetFirstStackAlleyLength(IList<IFeature> features)
    {
        foreach (var feature in features)
        {
            var value = GetOptionalAttributeValue(feature.Attributes, StackAlleyLengthAttributeNames);
            if (value != null)
            {
                return Convert.ToDouble(value);
            }
        }

        return null;
    }

    /// <summary>
    ///     Gets the first found unit in list of features.
    /// </summary>
    /// <param name="features">The features to get the attribute from.</param>
    /// <returns>The first found unit in list of features.</returns>
    private Unit? GetFirstUnit(IList<IFeature> features)
    {
        foreach (var feature in features)
        {
            string? value = GetOptionalAttributeValue(feature.Attributes, UnitsAttributeNames)?.ToString();
            if (!string.IsNullOrEmpty(value))
            {
                // Matching is exact and case-sensitive against each unit's ShortDisplay.
                if (value.Equals(Unit.Meter.ShortDisplay))
                {
                    return Unit.Meter;
                }

                if (value.Equals(Unit.Centimeters.ShortDisplay))
                {
                    return Unit.Centimeters;
                }

                if (value.Equals(Unit.Feet.ShortDisplay))
                {
                    return Unit.Feet;
                }

                if (value.Equals(Unit.Inches.ShortDisplay))
                {
                    return Unit.Inches;
                }

                // A unit value that is present but unrecognised stops the import, and no fallback
                // to estimation is made.
                throw new InvalidOperationException(string.Format(Properties.Resource.Unsupported_unit__0_, value));
            }
        }

        return null;
    }

    /// <summary>
    ///     Extracts the plot dimensions from a set of field region features.
    /// </summary>
    /// <param name="fieldRegionFeatures">The field region features to extract from.</param>
    /// <returns>The plot dimensions.</returns>
    private PlotDimension ExtractPlotDimensions(IList<IFeature> fieldRegionFeatures)
    {
        // Attempt to get the alley length, plot length, width, rows per plot, and unit of measurement attributes as they can be considered static properties of the field.
        var alleyLength = GetFirstAlleyLength(fieldRegionFeatures);
        var plotLength = GetFirstPlotLength(fieldRegionFeatures);
        var plotWidth = GetFirstPlotWidth(fieldRegionFeatures);
        var storedRowsPerPlot = GetFirstRowsPerPlot(fieldRegionFeatures);
        var unit = GetFirstUnit(fieldRegionFeatures);

        // Override the rows per plot if it was retrieved from the shape file.
        var rowsPerPlot = storedRowsPerPlot ?? GeoMapStorage.DefaultRowsPerPlot;

        // Stored dimensions are used only when length, width and unit are all present. The alley
        // length is optional and becomes 0 when missing.
        if (plotLength.HasValue && plotWidth.HasValue && unit != null)
        {
            // Convert the unit to Meters
            var alleyLengthMeters = alleyLength == null ? 0 : Unit.Meter.Convert(alleyLength.Value, unit);
            var plotLengthMeters = Unit.Meter.Convert(plotLength.Value, unit);
            var plotWidthMeters = Unit.Meter.Convert(plotWidth.Value, unit);
            return new PlotDimension(rowsPerPlot, plotWidthMeters, plotLengthMeters, alleyLengthMeters);
        }

        // As typical Shape files do not store plot dimensions, we need to approximate the plot dimensions from the range and row attributes of any given rows.
        var (minRange, minRow, maxRange, maxRow) = GetMinMaxRangeRow(fieldRegionFeatures);
        // For example, ranges 3 to 7 give a count of 5.
        var rangeCount = maxRange - minRange + 1;
        var rowCount = maxRow - minRow + 1;

        // Get the plot with the min range and min row so we can extract the appropriate attributes.
        var plotOrigin = fieldRegionFeatures.First(feature => GetOptionalRangeValue(feature).Equals(minRange) && GetOptionalRowValue(feature).Equals(minRow));

        // Estimate the plot length from the square coordinates.
        var plotMinRangeCorner = plotOrigin.Geometry.BottomLeftCorner();
        var plotMinRangeMaxRow = plotOrigin.Geometry.TopLeftCorner();
        var plotMinRangeMaxRowCorner = plotOrigin.Geometry.BottomRightCorner();
        // The plot length is the left edge of the origin plot, from its bottom-left corner to its
        // top-left corner.
        var plotLengthMeter = GeoMath.GetDistance(plotMinRangeCorner, plotMinRangeMaxRow).Meters;
        GeoDistance plotWidthMeter;
        // With a single row there is no neighbour, so the width is the plot's own bottom edge.
        // Otherwise it is the distance between the bottom-left corners of adjacent rows, which
        // includes any gap between them.
        if (rowCount == 1)
        {
            plotWidthMeter = GeoMath.GetDistance(plotMinRangeCorner, plotMinRangeMaxRowCorner);
        }
        else
        {
            var plotAdjacentRowOrigin = fieldRegionFeatures.First(feature => GetOptionalRangeValue(feature).Equals(minRange) && GetOptionalRowValue(feature).Equals(minRow + 1));
            var plotAdjacentRowMinRangeCorner = plotAdjacentRowOrigin.Geometry.BottomLeftCorner();
            plotWidthMeter = GeoMath.GetDistance(plotMinRangeCorner, plotAdjacentRowMinRangeCorner);
        }

        if (rangeCount == 1)
        {
            // With a single range there is no next plot to measure against, so the attribute value
            // is used, or 0 when it is missing.
            var plotAlleyLength = alleyLength ?? 0;
            return new PlotDimension(rowsPerPlot, plotWidthMeter.Meters, plotLengthMeter, plotAlleyLength);
        }

        var plotAdjacentRangeOrigin = fieldRegionFeatures.First(feature => GetOptionalRangeValue(feature).Equals(minRange + 1) && GetOptionalRowValue(feature).Equals(minRow));
        var adjacentPlotOrigin = plotAdjacentRangeOrigin.Geometry.BottomLeftCorner();
        // The alley is the gap from the top of the origin plot to the bottom of the plot in the
        // next range.
        var alleyLengthMeter = plotMinRangeMaxRow.DistanceTo(adjacentPlotOrigin);
        return new PlotDimension(rowsPerPlot, plotWidthMeter.Meters, plotLengthMeter, alleyLengthMeter.Meters);
    }

    /// <summary>
    ///     Extracts the stacked plots configuration from a set of field region features.
    /// </summary>
    /// <param name="fieldRegionFeatures">The field region features to extract from.</param>
    /// <returns>The stacked plots configuration.</returns>
    private StackedPlotsConfiguration ExtractStackedPlotsConfiguration(IList<IFeature> fieldRegionFeatures)
    {
        var hasStackedPlots = GetFirstHasStackedPlots(fieldRegionFeatures) ?? false;
        var plotsPerStack = GetFirstPlotsPerStack(fieldRegionFeatures) ?? GeoMapStorage.DefaultPlotsPerStack;
        // These defaults apply when no feature gives stacked plot values.
        var stackAlleyLength = GetFirstStackAlleyLength(fieldRegionFeatures) ?? GeoMapStorage.DefaultStackAlleyLength;
        return new StackedPlotsConfiguration(hasStackedPlots, plotsPerStack, stackAlleyLength);
    }

    /// <summary>
    ///     Extracts the field AB line from a set of field region features.
    /// </summary>
    /// <param name="fieldRegionFeatures">The field region features to extract from.</param>
    /// <param name="plotDimensions">The plot dimensions.</param>
    /// <returns>The field AB line.</returns>
    private FieldABLine ExtractFieldAbLine(IList<IFeature> fieldRegionFeatures, PlotDimension plotDimensions)
    {
        var (minRange, minRow, maxRange, maxRow) = GetMinMaxRangeRow(fieldRegionFeatures);
        var rangeCount = maxRange - minRange + 1;
        var rowCount = maxRow - minRow + 1;

        // Set the AB point from the south west plot and the direction to the next field region plot.
        // For now, we'll assume the field is rectangular with no rotation. Rotation could be added in the future by using the shape file geometry to calculate the angle of the rectangle.
        var plotOrigin = fieldRegionFeatures.First(feature => GetOptionalRangeValue(feature).Equals(minRange) && GetOptionalRowValue(feature).Equals(minRow));
        // The far end of the line is the plot at the maximum range in the minimum row, so that
        // plot must exist.
        var maxPlotOrigin = fieldRegionFeatures.First(feature => GetOptionalRangeValue(feature).Equals(maxRange) && GetOptionalRowValue(feature).Equals(minRow));

        // Setup the AB line for the field region.
        var plotMinRangeMinRowSouthWestCorner = plotOrigin.Geometry.BottomLeftCorner();
        var maxPlotRangeMinRowNorthWestCorner = maxPlotOrigin.Geometry.TopLeftCorner();

        // The AB line is the line from the start of the first plot to the start of the last plot.
        var plotBearing = GeoMath.GetBearing(plotMinRangeMinRowSouthWestCorner, maxPlotRangeMinRowNorthWestCorner);

        // Calculate the AB points from the bearing so that we add a bit of slack to the AB line, centering it over the field region.
        var aBPoint = GeoMath.GetDestinationCoordinate(plotMinRangeMinRowSouthWestCorner, plotBearing, -plotDimensions.AlleyLength / 2);

        // Create the field AB line.
        return new FieldABLine(aBPoint, maxPlotRangeMinRowNorthWestCorner, ABLineOrientation.BottomLeftToTopLeft, minRange, minRow, rangeCount, rowCount);
    }

    /// <summary>
    ///     Resolves the transform for the PRJ file for the specified SHP file.
    /// </summary>
    /// <param name="shpFilePath">The SHP file path.</param>
    /// <returns>The transform or null if the coordinate system could not be resolved.</returns>
    private async Task<(MathTransform? transform, string? failureMessage)> ResolveTransform(FilePath shpFilePath)
    {
        // The coordinate system is read from the .prj file that shares the .shp file's path and
        // name.
        var prjPath = Path.ChangeExtension(shpFilePath.FullPath, ".prj");
        if (!File.Exists(prjPath))
        {
            return (null, Properties.Resource.ShapeFile_did_not_specify_a_coordinate_system___prj_file_);
        }

        string prj = await File.ReadAllTextAsync(prjPath).ConfigureAwait(false);
        // An empty .prj is treated the same as a missing one.
        if (string.IsNullOrWhiteSpace(prj))
        {
            return (null, Properties.Resource.ShapeFile_did_not_specify_a_coordinate_system___prj_file_);
        }

        IInfo parsedInfo;
        try
        {
            parsedInfo = CoordinateSystemWktReader.Parse(prj);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to parse coordinate system from file {PrjPath}", prjPath);
            return (null, Properties.Resource.Specified_coordinate_system___prj_file__is_not_currently_supported_by_Mirus_or_is_corrupt);
        }

        // WKT that parses to something other than a coordinate system is rejected.
        if (parsedInfo is not CoordinateSystem coordinateSystem)
        {
            return (null, Properties.Resource.Specified_coordinate_system___prj_file__is_not_currently_supported_by_Mirus_or_is_corrupt);
        }

        // Geographic systems need no transform, and their coordinates are used as they are.
        if (coordinateSystem is GeographicCoordinateSystem)
        {
            return (null, null);
        }

        try
        {
            var factory = new CoordinateTransformationFactory();
            // Any other system is transformed into WGS84 geographic coordinates.
            var transform = factory.CreateFromCoordinateSystems(coordinateSystem, GeographicCoordinateSystem.WGS84);
            return (transform.MathTransform, null);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to create coordinate system transform to convert from {FromCoordinateSystem} to {ToCoordinateSystem}", coordinateSystem.Name, GeocentricCoordinateSystem.WGS84.Name);
            return (null, Properties.Resource.Specified_coordinate_system___prj_file__is_not_currently_supported_by_Mirus_or_is_corrupt);
        }
    }

    /// <summary>
    ///     Prompts the user to choose a coordinate system and waits until they have chosen one.
    /// </summary>
    /// <param name="message">The message to inform the user of why the coordinate system is necessary.</param>
    /// <returns>A task that completes once the user has chosen a coordinate system.</returns>
    private async Task PromptForCoordinateSystem(string message)
    {
        // Both notification actions complete this source, one with a result and one with an
        // exception.
        var taskCompletion = new TaskCompletionSource<bool>();
        var notification = await BlockingUserNotification.ShowWarning(
                $"{string.Format(Properties.Resource._0___How_would_you_like_to_proceed_, message)}{Environment.NewLine}{Environment.NewLine}" +
                $"{Properties.Resource.Assume_WGS84__Assume_geographic_latitude_longitude_coordinates_in_the_WGS84_datum}{Environment.NewLine}" +
                $"{Properties.Resource.Abort__do_not_import_this_data}",
                Properties.Resource.Unspecified_Coordinate_System,
                NotificationAction.ForAction(() =>
                {
                    _logger.LogInformation("Assuming WGS84 for shapefile import");
                    taskCompletion.SetResult(true);
                }, Properties.Resource.Assume_WGS84, true),
                NotificationAction.ForAction(() => { taskCompletion.SetException(new IOException(Properties.Resource.ShapeFile_import_was_aborted)); },
                    Properties.Resource.Abort, true)).ConfigureAwait(true);
        // The first await waits for the notification itself. The second waits for the user's
        // choice and rethrows the abort exception.
        await notification;
        await taskCompletion.Task.ConfigureAwait(true);
    }

    private static void TransformGeometry(Geometry geometry, MathTransform mathTransform)
    {
        geometry.Apply(new ProjectionFilter(mathTransform));
    }

    /// <summary>
    ///     Gets the minimum and maximum range and row values from a set of field region features.
    /// </summary>
    /// <param name="fieldRegionFeatures">The field region features to get the values from.</param>
    /// <returns>The minimum and maximum range and row values.</returns>
    private (int minRange, int minRow, int maxRange, int maxRow) GetMinMaxRangeRow(IList<IFeature> fieldRegionFeatures)
    {
        // Min and Max over nullable values skip nulls. They return null only when no feature has
        // the attribute, or when the list is empty, and either case throws below.
        var minRange = fieldRegionFeatures.Min(GetOptionalRangeValue);
        var minRow = fieldRegionFeatures.Min(GetOptionalRowValue);
        var maxRange = fieldRegionFeatures.Max(GetOptionalRangeValue);
        var maxRow = fieldRegionFeatures.Max(GetOptionalRowValue);
        if (minRange == null || minRow == null || maxRange == null || maxRow == null)
        {
            throw new InvalidOperationException(string.Format(Properties.Resource.MissingShpFileAttributesErrorMessage, RangeAttributeNames.First(), RowAttributeNames.First()));
        }

        return (minRange.Value, minRow.Value, maxRange.Value, maxRow.Value);
    }

    /// <summary>
    ///     Extracts the map info from a specified shape file.
    /// </summary>
    /// <param name="filePath">The file path to the shape file.</param>
    /// <param name="importGroupId">The import group id.</param>
    /// <param name="mapName">The name of the map.</param>
    /// <param name="cancellationToken">Provides a token to cancel the async operation.</param>
    /// <returns>A task that completes with map info.</returns>
    public async Task<MapInfo> ExtractMapInfo(FilePath filePath, string importGroupId, string mapName, CancellationToken cancellationToken)
    {
        // Read the file if it hasn't been read yet.
        if (_fieldRegions == null)
        {
            await ReadFile(filePath, cancellationToken).ConfigureAwait(true);
        }

        importGroupId ??= string.Empty;
        var fieldRegionFeatures = _fieldRegions![importGroupId];

        var plotDimension = ExtractPlotDimensions(fieldRegionFeatures);

        var (minRange, minRow, maxRange, maxRow) = GetMinMaxRangeRow(fieldRegionFeatures);
        var rangeCount = maxRange - minRange + 1;
        var rowCount = maxRow - minRow + 1;
        var mapStartCoord = new PlotPosition(minRange, minRow);
        var mapSizeCoord = new MapSize(rangeCount, rowCount);

        // The plot length is given in meters, the width in centimeters and the alley length in
        // millimeters.
        return new MapInfo(mapName, mapSizeCoord, mapStartCoord)
        {
            PlotLength = plotDimension.Length,
            PlotWidth = Unit.Centimeters.Convert(plotDimension.Width, Unit.Meter),
            AlleyLength = Unit.Millimeter.Convert(plotDimension.AlleyLength, Unit.Meter)
        };
    }

    private sealed class ProjectionFilter : ICoordinateSequenceFilter
    {
        private readonly MathTransform _mathTransform;

        public ProjectionFilter(MathTransform mathTransform)
        {
            _mathTransform = mathTransform;
        }

        /// <summary>
        /// Done is always false, so every coordinate of the geometry is visited.
        /// </summary>
        public bool Done => false;

        /// <summary>
        /// Reporting a change makes the geometry recompute cached values such as its envelope.
        /// </summary>
        public bool GeometryChanged => true;

        public void Filter(CoordinateSequence sequence, int i)
        {
            // Only X and Y are transformed. Any Z or M ordinate is left as it is.
            var (x, y) = _mathTransform.Transform(sequence.GetX(i), sequence.GetY(i));
            sequence.SetOrdinate(i, Ordinate.X, x);
            sequence.SetOrdinate(i, Ordinate.Y, y);
        }
    }
}
