/*
 * Lays out a rectangular plot grid on the ground and answers which plot a point or a range and row
 * refers to. Field width and length come from the map size, the plot dimensions and any stack
 * alleys. The four corners are projected from PointA of the lowest-row AB line along that line's
 * bearings, and one FieldRegion is built per AB line. Lookups go to the first region that claims
 * the plot or point, and the nullable ones return null when none does. UpdateAbLines rebuilds
 * bounds and regions, and the sorted FieldABLines must be assigned before UpdateField runs.
 */
using ELBELIA.Alta.Map;
using DorneBex.Gis;
using DorneBex.Gis.Geometry;
using DorneBex.Gis.Positioning;
using DorneBex.Gis.Units;
using System.Collections;

namespace ELBELIA.Alta.Gnss;

public class FieldCreator : IEnumerable<SpatialPlot>, IEquatable<FieldCreator>
{
    private readonly StackedPlotInfo _stackedPlotInfo;
    private double _fieldLength;
    private double _fieldWidth;

    /// <summary>
    /// Keeps the stack info so that later UpdateAbLines calls reuse it, then sorts the lines and
    /// builds the bounds and regions through UpdateAbLines.
    /// </summary>
    public FieldCreator(MapSize mapSize, PlotDimension plotDimensions, StackedPlotInfo stackedPlotInfo, params FieldABLine[] abLines)
    {
        if (abLines is null)
        {
            throw new ArgumentNullException(nameof(abLines));
        }

        _stackedPlotInfo = stackedPlotInfo;
        MapSize = mapSize ?? throw new ArgumentNullException(nameof(mapSize));
        PlotDimensions = plotDimensions;
        UpdateAbLines(abLines);
    }

    /// <summary>
    /// The stack info field is left unset, and UpdateField receives the default value of
    /// StackedPlotInfo.
    /// </summary>
    public FieldCreator(MapSize mapSize, PlotDimension plotDimensions, params FieldABLine[] abLines)
    {
        if (abLines is null)
        {
            throw new ArgumentNullException(nameof(abLines));
        }

        MapSize = mapSize ?? throw new ArgumentNullException(nameof(mapSize));
        PlotDimensions = plotDimensions;
        // Reorder to ensure that the ab-Lines are ordered by row order and not rangeOrder
        FieldABLines = abLines.OrderBy(n => n.Row).ToArray();

        // UpdateField reads FieldABLines to build the regions, so the sorted array above must
        // already be assigned.
        UpdateField(MapSize, PlotDimensions, default, abLines);
    }

    public FieldRegion BottomLeftRegion
    {
        get
        {
            var regions = Regions;
            // Compares the first region's orientation by the enum's underlying values. Values at
            // or below BottomLeftToBottomRight, or at or above BottomRightToTopRight, return the
            // first region; all others return the last. Having no regions throws.
            return regions.First().ABLine.Orientation <= ABLineOrientation.BottomLeftToBottomRight || regions.First().ABLine.Orientation >= ABLineOrientation.BottomRightToTopRight ? regions.First() : regions.Last();
        }
    }

    public FieldABLine[] FieldABLines { get; private set; }
    public Polygon2D FieldBounds { get; private set; }
    public GeoDistance FieldLength => new GeoDistance(_fieldLength);
    public GeoDistance FieldWidth => new GeoDistance(_fieldWidth);

    public SpatialPlot this[PlotPosition plot] => this[plot.Range, plot.Row];

    /// <summary>
    /// Builds a fresh plot and polygon on every access. If no region holds the plot, the ring
    /// passed in is null.
    /// </summary>
    public SpatialPlot this[int range, int row] => new SpatialPlot(range, row, new Polygon2D(GetRingForPlot(range, row)));

    public SpatialPlot this[Point2D position] => FindSpatialPlot(position);

    public MapSize MapSize { get; }
    public PlotDimension PlotDimensions { get; }
    public FieldRegion[] Regions { get; private set; }

    /// <summary>
    /// Yields plots lazily, with range in the outer loop and row in the inner loop, both starting
    /// at 1. With 2 ranges and 3 rows the order is (1,1), (1,2), (1,3), (2,1), (2,2), (2,3).
    /// </summary>
    public IEnumerator<SpatialPlot> GetEnumerator()
    {
        return Enumerable.Range(1, MapSize.RangesDeep)
            .SelectMany((range, rangeIndex) =>
                Enumerable.Range(1, MapSize.RowsWide)
                    .Select((row, rowIndex) => new SpatialPlot(range, row, new Polygon2D(GetRingForPlot(range, row))))).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public bool Equals(FieldCreator other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // SequenceEqual compares the lines in sorted order using FieldABLine equality; the stack
        // info takes no part.
        return FieldABLines.SequenceEqual(other.FieldABLines)
               && Equals(MapSize, other.MapSize)
               && PlotDimensions.Equals(other.PlotDimensions);
    }

    public static bool operator ==(FieldCreator left, FieldCreator right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(FieldCreator left, FieldCreator right)
    {
        return !Equals(left, right);
    }

    /// <summary>
    /// Does this FieldCreator contain the specified plot position.
    /// </summary>
    /// <returns>A <see langword="bool"/> value indicating the presence of the specified plot position in this creator.</returns>
    public bool ContainsPlot(PlotPosition plot)
    {
        // Checks only the MapSize bounds, inclusive at both ends, without consulting regions. With
        // 5 ranges, range 5 is contained and ranges 0 and 6 are not.
        return plot.Range > 0 && plot.Row > 0 && plot.Range <= MapSize.RangesDeep && !(plot.Row > MapSize.RowsWide);
    }

    /// <summary>
    /// Does this FieldCreator contain the specified point.
    /// </summary>
    /// <returns>A <see langword="bool"/> value indicating the presence of <paramref name="point"/> within this creator.</returns>
    public bool ContainsPoint(GnssPosition point)
    {
        return Regions.Any(region => region.ContainsPoint(point));
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        return obj.GetType() == GetType() && Equals((FieldCreator)obj);
    }

    /// <summary>
    /// Find the plot relative to the input GnssPosition.
    /// </summary>
    /// <param name="position">A <see cref="Point2D"/> representing the point being searched for.</param>
    /// <returns>An instance of <see cref="SpatialPlot"/> representing the spatial plot nearest to the supplied point.</returns>
    public SpatialPlot FindSpatialPlot(Point2D position)
    {
        // The candidate comes from the region that contains the point, so anything outside every
        // region gives null.
        var spatialPlot = GetNearestPlot(position);

        if (spatialPlot == null)
        {
            return null;
        }

        var plotGeometry = spatialPlot.Geometry;

        if (plotGeometry.Contains(position))
        {
            return spatialPlot;
        }

        // Handle points that sit on the border of a plot.
        if (plotGeometry.Rings[0].Select(point => GeoMath.GetDistance(position, point)).Any(distance => distance.Meters < 0.001))
        {
            return spatialPlot;
        }

        return null;
    }

    public override int GetHashCode()
    {
        // Mixes each line's hash in sorted order, then MapSize and PlotDimensions; a null
        // FieldABLines counts as 0.
        var hashCode = FieldABLines?.Aggregate(0, (sum, line) => (sum * 397) ^ line.GetHashCode()) ?? 0;
        hashCode = (hashCode * 397) ^ (MapSize != null ? MapSize.GetHashCode() : 0);
        hashCode = (hashCode * 397) ^ PlotDimensions.GetHashCode();
        return hashCode;
    }

    /// <summary>
    /// Gets the plot nearest to a given point
    /// </summary>
    /// <returns>An instance of <see cref="SpatialPlot"/> that is nearest to the input <see cref="Point2D"/>.</returns>
    public SpatialPlot GetNearestPlot(Point2D position)
    {
        // Get the region that the point is nearest to
        var region = GetRegionFromPoint(position);

        // Get the plot within this region that is nearest to the position
        return region?.GetSpatialPlot(region.GetNearestPlotFromPoint(position));
    }

    public FieldRegion GetRegionFromPlot(int range, int row)
    {
        // Regions follow the row order of their lines, so where regions overlap the lowest-row
        // line's region wins.
        return Regions.FirstOrDefault(region => region.ContainsPlot(range, row));
    }

    public FieldRegion GetRegionFromPlot(PlotPosition plot)
    {
        return GetRegionFromPlot(plot.Range, plot.Row);
    }

    public FieldRegion GetRegionFromPoint(Point2D position)
    {
        return Regions.FirstOrDefault(region => region.ContainsPoint(position));
    }

    public IList<Point2D> GetRingForPlot(int range, int row)
    {
        var region = GetRegionFromPlot(range, row);
        return region?.GetRingForPlot(range, row);
    }

    public SpatialPlot GetSpatialPlot(PlotPosition plot)
    {
        return GetRegionFromPlot(plot)?.GetSpatialPlot(plot);
    }

    public SpatialPlot GetSpatialPlotFromPoint(Point2D point)
    {
        return GetRegionFromPoint(point)?.GetSpatialPlot(point);
    }

    public FieldRegion GetTripRegionFromPoint(Point2D position)
    {
        return Regions.FirstOrDefault(region => region.ContainsTripPoint(position));
    }

    /// <summary>
    /// Sorts the new lines, then rebuilds FieldBounds and Regions with the stack info kept from
    /// construction. A null array throws from OrderBy.
    /// </summary>
    public void UpdateAbLines(FieldABLine[] abLines)
    {
        // Reorder to ensure that the ab-Lines are ordered by row order and not rangeOrder
        FieldABLines = abLines.OrderBy(n => n.Row).ToArray();

        UpdateField(MapSize, PlotDimensions, _stackedPlotInfo, abLines);
    }

    protected internal void UpdateField(MapSize mapSize, PlotDimension plotDimension, StackedPlotInfo stackedInfo,
        params FieldABLine[] abLines)
    {
        // Calculate the width and length of the field
        _fieldWidth = mapSize.RowsWide * plotDimension.Width;

        // The stack alley length is divided by 1000 before use, while the plot and alley lengths
        // are used as given.
        if (stackedInfo.HasStackedPlots)
        {
            _fieldLength = CalculateFieldLength(stackedInfo.HasStackedPlots, mapSize, stackedInfo.PlotsPerStack, PlotDimensions.AlleyLength, plotDimension.Length, stackedInfo.StackAlleyLength / 1000.0d);
        }
        else
        {
            // Each range adds one plot length and one alley, so 10 ranges of length 5 with alley 1
            // give 60.
            _fieldLength = (mapSize.RangesDeep * (plotDimension.Length + plotDimension.AlleyLength));
        }

        // The first line in row order fixes the field corners, and an
        // empty array throws here.
        var referenceABLine = abLines.OrderBy(n => n.Row).ToArray()[0];

        GnssPosition firstPoint = null, secondPoint = null, thirdPoint = null, fourthPoint = null;

        // In every case firstPoint is bottom-left, secondPoint bottom-right, thirdPoint top-left
        // and fourthPoint top-right. PointA is the corner the orientation starts from, and the
        // other three corners are walked from it.
        switch (referenceABLine.Orientation)
        {
            case ABLineOrientation.BottomLeftToTopLeft:
            case ABLineOrientation.BottomLeftToBottomRight:
                firstPoint = GeoMath.GetDestinationCoordinate(referenceABLine.PointA, 0.0, 0.0);
                secondPoint = GeoMath.GetDestinationCoordinate(firstPoint,
                    referenceABLine.LeftToRightBearing, _fieldWidth);
                thirdPoint = GeoMath.GetDestinationCoordinate(firstPoint,
                    referenceABLine.BottomToTopBearing, _fieldLength);
                fourthPoint = GeoMath.GetDestinationCoordinate(thirdPoint,
                    referenceABLine.LeftToRightBearing, _fieldWidth);
                break;
            case ABLineOrientation.BottomRightToTopRight:
            case ABLineOrientation.BottomRightToBottomLeft:
                secondPoint = GeoMath.GetDestinationCoordinate(referenceABLine.PointA, 0.0, 0.0);
                firstPoint = GeoMath.GetDestinationCoordinate(secondPoint,
                    referenceABLine.RightToLeftBearing, _fieldWidth);
                thirdPoint = GeoMath.GetDestinationCoordinate(firstPoint,
                    referenceABLine.BottomToTopBearing, _fieldLength);
                fourthPoint = GeoMath.GetDestinationCoordinate(secondPoint,
                    referenceABLine.BottomToTopBearing, _fieldLength);
                break;
            case ABLineOrientation.TopLeftToBottomLeft:
            case ABLineOrientation.TopLeftToTopRight:
                thirdPoint = GeoMath.GetDestinationCoordinate(referenceABLine.PointA, 0.0, 0.0);
                firstPoint = GeoMath.GetDestinationCoordinate(thirdPoint,
                    referenceABLine.TopToBottomBearing, _fieldLength);
                fourthPoint = GeoMath.GetDestinationCoordinate(thirdPoint,
                    referenceABLine.LeftToRightBearing, _fieldWidth);
                secondPoint = GeoMath.GetDestinationCoordinate(firstPoint,
                    referenceABLine.LeftToRightBearing, _fieldWidth);
                break;

            case ABLineOrientation.TopRightToBottomRight:
            case ABLineOrientation.TopRightToTopLeft:
                // The top-right start is not itself stored; bottom-right is reached by walking the
                // full length down from PointA.
                secondPoint = GeoMath.GetDestinationCoordinate(referenceABLine.PointA,
                    referenceABLine.TopToBottomBearing, _fieldLength);
                firstPoint = GeoMath.GetDestinationCoordinate(secondPoint,
                    referenceABLine.RightToLeftBearing, _fieldWidth);
                fourthPoint = GeoMath.GetDestinationCoordinate(secondPoint,
                    referenceABLine.BottomToTopBearing, _fieldLength);
                thirdPoint = GeoMath.GetDestinationCoordinate(fourthPoint,
                    referenceABLine.RightToLeftBearing, _fieldWidth);
                break;
        }

        // The ring runs bottom-left, top-left, top-right, bottom-right, then repeats the first
        // point to close.
        FieldBounds = new Polygon2D(new Point2D[]
        {
            firstPoint,
            thirdPoint,
            fourthPoint,
            secondPoint,
            firstPoint,
        });

        // Next thing we need to do is to create the different regions
        var regions = new FieldRegion[abLines.Length];

        // Regions come from the sorted FieldABLines while the count comes from abLines, so both
        // must hold the same lines.
        for (var i = 0; i < abLines.Length; ++i)
        {
            regions[i] = new FieldRegion(FieldABLines[i], PlotDimensions);
        }

        Regions = regions;
    }

    private double CalculateFieldLength(bool stackedPlots, MapSize mapSize, int plotsPerStack, double alleyLength, double plotLength, double stackAlleyLength)
    {
        // One alley sits between each pair of stacks. For example, 10 ranges with 4 per stack make
        // ceil(2.5) = 3 stacks and so 2 stack alleys.
        var stackAlleyCount = stackedPlots ? Math.Ceiling((double)mapSize.RangesDeep / plotsPerStack) - 1 : 0;
        return CalculateFieldLength(mapSize, (int)stackAlleyCount, alleyLength, plotLength, stackAlleyLength);
    }

    /// <summary>
    /// Calculates the field length from one plot and one alley per range plus the alleys between stacks.
    /// </summary>
    private double CalculateFieldLength(MapSize mapSize, int stackAlleyCount, double alleyLength, double plotLength, double stackAlleyLength)
    {
        // Continuing that example with plot length 5, alley 1 and stack alley 2 gives 6 × 10 + 2 ×
        // 2 = 64.
        return (alleyLength + plotLength) * mapSize.RangesDeep + stackAlleyCount * stackAlleyLength;
    }
}
