using DorneBex.Gis;
using DorneBex.Gis.Geometry;
using DorneBex.Gis.Positioning;

using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.Gnss;

/// <summary>
/// Represents a rectangular region of a field.
/// Defines a rectangular region of the field in the shape of a rectangle aligned to the contained <see cref="FieldABLine" />.
/// </summary>
public class FieldRegion
{
	/// <summary>
	/// Tolerance in meters for the cross-track sign tests, so a point lying exactly on an edge
	/// still counts as inside.
	/// </summary>
	private const double RegionInclusionEpsilon = 0.0001;
	private FieldABLine _abLine;
	private MapSize _size;

	/// <summary>
	/// Constructs a newly initialized <see cref="FieldRegion"/>.
	/// </summary>
	/// <param name="abLine">The <see cref="FieldABLine"/> of the region.</param>
	/// <param name="plotDimensions">The <see cref="PlotDimension"/> of the field. This represents minimum and default dimensions.</param>
	/// <exception cref="ArgumentException">An AB line has no range count or no row count.</exception>
	public FieldRegion(FieldABLine abLine, PlotDimension plotDimensions)
	{
		// Range and row are 1-based plot numbers, so zero or negative values cannot name the first
		// plot.
		if (abLine.Range < 1 || abLine.Row < 1)
		{
			throw new ArgumentException("AB line range and row must not be less than 1.");
		}

		StartPlot = new PlotPosition(abLine.Range, abLine.Row);
		PlotDimensions = plotDimensions;
		_size = new MapSize(abLine.RangesDeep, abLine.RowsWide);
		ABLine = abLine;
		// Extents are computed here because ABLine is assigned through its setter above, which
		// already calculates once; the call keeps the corners current even if that order changes.
		CalculateExtents();
	}

	/// <summary>
	/// Gets the <see cref="FieldABLine"/> on which this <see cref="FieldRegion"/> is spatially oriented.
	/// </summary>
	public FieldABLine ABLine
	{
		get
		{
			return _abLine;
		}
		set
		{
			_abLine = value;
			// Every corner, trip corner and bound depends on the line, so they are rebuilt on each
			// assignment.
			CalculateExtents();
		}
	}

	/// <summary>
	/// Gets the bottom-left <see cref="Point"/> of the region.
	/// </summary>
	public Point2D BottomLeft { get; private set; }

	/// <summary>
	/// Gets the bottom-right <see cref="Point"/> of the region.
	/// </summary>
	public Point2D BottomRight { get; private set; }

	/// <summary>
	/// Gets a <see cref="Polygon"/> representing the entirety of this <see cref="FieldRegion"/>.
	/// </summary>
	public Polygon2D Bounds { get; private set; }

	/// <summary>
	/// Gets or sets the <see cref="double" /> representing the height of the region boundary in meters.
	/// </summary>
	public double Height { get; set; }

	/// <summary>
	/// Gets the <see cref="PlotDimension"/> of the field.
	/// </summary>
	public PlotDimension PlotDimensions { get; }

	/// <summary>
	/// Gets or sets the <see cref="MapSize"/> of the field, indicating how many ranges and rows are in the field.
	/// </summary>
	public MapSize Size
	{
		get
		{
			return _size;
		}
		set
		{
			_size = value;
			// Changing the number of ranges or rows changes the region height and width, so the
			// corners are rebuilt.
			CalculateExtents();
		}
	}

	/// <summary>
	/// Gets the <see cref="PlotPosition" /> of the first plot on this region.
	/// </summary>
	public PlotPosition StartPlot { get; }

	/// <summary>
	/// Gets the top-left <see cref="Point"/> of the region.
	/// </summary>
	public Point2D TopLeft { get; private set; }

	/// <summary>
	/// Gets the top-right <see cref="Point"/> of the region.
	/// </summary>
	public Point2D TopRight { get; private set; }

	/// <summary>
	/// Gets the bottom-left <see cref="Point"/> of the region's trip boundary.
	/// </summary>
	public Point2D TripBottomLeft { get; private set; }

	/// <summary>
	/// Gets the bottom-right <see cref="Point"/> of the region's trip boundary.
	/// </summary>
	public Point2D TripBottomRight { get; private set; }

	/// <summary>
	/// Gets a <see cref="Polygon"/> representing the region's trip boundary.
	/// </summary>
	public Polygon2D TripBounds { get; private set; }

	/// <summary>
	/// Gets the top-left <see cref="Point"/> of the region's trip boundary.
	/// </summary>
	public Point2D TripTopLeft { get; private set; }

	/// <summary>
	/// Gets the top-right <see cref="Point"/> of the region's trip boundary.
	/// </summary>
	public Point2D TripTopRight { get; private set; }

	/// <summary>
	/// Gets or sets the <see cref="double"/> representing the width of the region boundary in meters.
	/// </summary>
	public double Width { get; set; }

	/// <summary>
	/// Determines whether the specified plot is within this region.
	/// </summary>
	/// <param name="range">A <see cref="int"/> range of the plot.</param>
	/// <param name="row">A <see cref="int"/> row of the plot.</param>
	/// <returns><see langword="true"/> when the plot lies within this region; <see langword="false"/> when it is not.</returns>
	public bool ContainsPlot(int range, int row)
	{
		// Offsets are zero-based from the first plot; the upper bounds are exclusive.
		int rangeOffset = range - StartPlot.Range;
		int rowOffset = row - StartPlot.Row;

		return (rangeOffset >= 0 && rangeOffset < Size.RangesDeep && rowOffset >= 0 && rowOffset < Size.RowsWide);
	}

	public bool ContainsPoint(Point2D point)
	{
		// The four tests rely on the sign of cross-track error: the point must lie on one side of
		// the bottom and right edges and the other side of the top and left, each allowing the
		// epsilon.
		double distanceToLeft = GeoMath.GetCrossTrackError(BottomLeft, BottomRight, point).Meters;
		double distanceToRight = GeoMath.GetCrossTrackError(TopLeft, TopRight, point).Meters;
		double distanceToBottom = GeoMath.GetCrossTrackError(BottomLeft, TopLeft, point).Meters;
		double distanceToTop = GeoMath.GetCrossTrackError(BottomRight, TopRight, point).Meters;
		return distanceToLeft < RegionInclusionEpsilon && distanceToRight > -RegionInclusionEpsilon && distanceToBottom > -RegionInclusionEpsilon && distanceToTop < RegionInclusionEpsilon;
	}

	public bool ContainsTripPoint(Point2D point)
	{
		// Same side tests as ContainsPoint, applied to the trip corners, which sit half a plot
		// width (at least 0.5 m) outside the left and right edges.
		if (GeoMath.GetCrossTrackError(TripBottomLeft, TripBottomRight, point).Meters < RegionInclusionEpsilon)
		{
			if (GeoMath.GetCrossTrackError(TripTopLeft, TripTopRight, point).Meters > -RegionInclusionEpsilon)
			{
				if (GeoMath.GetCrossTrackError(TripBottomLeft, TripTopLeft, point).Meters > -RegionInclusionEpsilon)
				{
					if (GeoMath.GetCrossTrackError(TripBottomRight, TripTopRight, point).Meters < RegionInclusionEpsilon)
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Returns the <see cref="PlotPosition"/> of the plot nearest to the specified <see cref="Point"/>.
	/// </summary>
	/// <param name="point">A <see cref="Point2D"/> representing the location from which the nearest <see cref="PlotPosition"/> will be determined.</param>
	/// <returns>A <see cref="PlotPosition"/> representing the plot nearest the specified point.</returns>
	public PlotPosition GetNearestPlotFromPoint(Point2D point)
	{
		double crossRow = GeoMath.GetCrossTrackError(BottomLeft, TopLeft, point).Meters;
		double crossRange = GeoMath.GetCrossTrackError(BottomRight, BottomLeft, point).Meters;
		// Floor gives zero-based indexes; for example 7.5 m across with 3 m plots gives row index
		// 2.
		int nearestRow = (int)Math.Floor(crossRow / PlotDimensions.Width);
		int nearestRange = (int)Math.Floor(crossRange / (PlotDimensions.Length + PlotDimensions.AlleyLength));
		// Points outside the region are clamped to the nearest edge plot, so this method never
		// returns null.
		if (nearestRow < 0)
		{
			nearestRow = 0;
		}

		if (nearestRange < 0)
		{
			nearestRange = 0;
		}

		if (nearestRow >= Size.RowsWide)
		{
			nearestRow = Size.RowsWide - 1;
		}

		if (nearestRange >= Size.RangesDeep)
		{
			nearestRange = Size.RangesDeep - 1;
		}

		return new PlotPosition(StartPlot.Range + nearestRange, StartPlot.Row + nearestRow);
	}

	/// <summary>
	/// Returns the <see cref="PlotPosition"/> of the plot from the specified <see cref="Point"/>.
	/// </summary>
	/// <param name="point">A <see cref="Point2D"/> representing the location from which the <see cref="PlotPosition"/> will be determined.</param>
	/// <returns>A <see cref="PlotPosition"/> representing the plot containing the specified point, or <see langword="null"/> when the point lies in an alley.</returns>
	public PlotPosition GetPlotFromPoint(Point2D point)
	{
		double crossRow = GeoMath.GetCrossTrackError(BottomLeft, TopLeft, point).Meters;
		double crossRange = GeoMath.GetCrossTrackError(BottomRight, BottomLeft, point).Meters;
		// Ceiling gives one-based counts, hence the minus one when building the position below;
		// for example 7.5 m across with 3 m plots gives 3, i.e. the third row.
		int plotRow = (int)Math.Ceiling(crossRow / PlotDimensions.Width);
		double tempRange = crossRange / (PlotDimensions.Length + PlotDimensions.AlleyLength);
		var plotRange = (int)Math.Ceiling(tempRange);
		// Distance into the current range pitch. For example with length 10 and alley 2, a point
		// 15 m up gives tempRange 1.25, plotRange 2 and remainder 3.
		double alleyRemainder = (tempRange - (plotRange - 1)) * (PlotDimensions.Length + PlotDimensions.AlleyLength);
		// Half an alley lies before each plot, so the first AlleyLength / 2 meters of each pitch
		// are alley and yield null.
		if (alleyRemainder < (PlotDimensions.AlleyLength / 2))
		{
			return null;
		}

		// The other half alley follows the plot; anything past half alley plus length is alley
		// too.
		if (alleyRemainder > (PlotDimensions.AlleyLength / 2) + PlotDimensions.Length)
		{
			return null;
		}

		return new PlotPosition(plotRange + StartPlot.Range - 1, plotRow + StartPlot.Row - 1);
	}

	/// <summary>
	/// Gets the list of <see cref="Point"/>s representing the boundary of the plot at the specified range and row.
	/// </summary>
	/// <param name="range">A <see cref="int" /> representing the range of the <see cref="SpatialPlot" />.</param>
	/// <param name="row">A <see cref="int" /> representing the row of the <see cref="SpatialPlot" />.</param>
	/// <returns>A <see cref="IList{Point}" /> representing the coordinates of the boundary of the plot at the specified range and row.</returns>
	public IList<Point2D> GetRingForPlot(int range, int row)
	{
		int rangeFromStart = range - StartPlot.Range;
		int rowFromStart = row - StartPlot.Row;

		double rowFromLeft = PlotDimensions.Width * rowFromStart;
		double rangeFromFront = (PlotDimensions.Length + PlotDimensions.AlleyLength) * rangeFromStart;

		// account for front cross out
		rangeFromFront += PlotDimensions.AlleyLength / 2;

		double currentX = BottomLeft.X;
		double currentY = BottomLeft.Y;

		// move to the start of the plot
		if (rangeFromFront > 0)
		{
			GnssPosition newPoint = GeoMath.GetDestinationCoordinate(new Point2D(currentX, currentY), ABLine.BottomToTopBearing, rangeFromFront);

			currentX = newPoint.X;
			currentY = newPoint.Y;

			// Snaps a near-equal latitude back to the region's bottom-left value so rounding from
			// the geodesic step does not leave a tiny offset.
			if (rowFromStart == 1)
			{
				if (Math.Abs(currentY - BottomLeft.Y) < 1e-10)
				{
					currentY = BottomLeft.Y;
				}
			}
		}

		if (rowFromLeft > 0)
		{
			GnssPosition newPoint = GeoMath.GetDestinationCoordinate(new Point2D(currentX, currentY), ABLine.LeftToRightBearing, rowFromLeft);

			currentX = newPoint.X;
			currentY = newPoint.Y;
		}

		// create the rectangle
		var ring = new List<Point2D>();

		var p1 = new Point2D(currentX, currentY);
		ring.Add(p1);

		// Corners go bottom-left, bottom-right, top-right, top-left, the same order SpatialPlot
		// reads by index.
		Point2D p2 = GeoMath.GetDestinationCoordinate(p1, ABLine.LeftToRightBearing, PlotDimensions.Width);
		ring.Add(p2);

		Point2D p3 = GeoMath.GetDestinationCoordinate(p2, ABLine.BottomToTopBearing, PlotDimensions.Length);
		ring.Add(p3);

		Point2D p4 = GeoMath.GetDestinationCoordinate(p1, ABLine.BottomToTopBearing, PlotDimensions.Length);
		ring.Add(p4);

		// closed ring
		ring.Add(p1);

		return ring;
	}

	/// <summary>
	/// Returns a new <see cref="SpatialPlot" /> corresponding to the specified <see cref="PlotPosition" /> within this <see cref="FieldRegion" />.
	/// </summary>
	/// <remarks>Does not check that the plot specified falls within this <see cref="FieldRegion" />.</remarks>
	/// <param name="plot">A <see cref="PlotPosition" /> indicating the desired position of a <see cref="SpatialPlot" />.</param>
	/// <returns>A <see cref="SpatialPlot" /> for the specified <see cref="PlotPosition" />.</returns>
	public SpatialPlot GetSpatialPlot(PlotPosition plot)
	{
		int rangeFromStart = plot.Range - StartPlot.Range;
		int rowFromStart = plot.Row - StartPlot.Row;

		// Each plot starts rangeFromStart full pitches plus half an alley above the bottom edge;
		// for example range offset 1, length 10, alley 2 gives 10 + 1.5 * 2 = 13 m.
		GnssPosition bottomLeft = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing, (rangeFromStart * PlotDimensions.Length) + ((rangeFromStart + 0.5) * PlotDimensions.AlleyLength)), ABLine.LeftToRightBearing, rowFromStart * PlotDimensions.Width);
		GnssPosition bottomRight = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing, (rangeFromStart * PlotDimensions.Length) + ((rangeFromStart + 0.5) * PlotDimensions.AlleyLength)), ABLine.LeftToRightBearing, (rowFromStart + 1) * PlotDimensions.Width);
		GnssPosition topRight = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing, ((rangeFromStart + 1) * PlotDimensions.Length) + ((rangeFromStart + 0.5) * PlotDimensions.AlleyLength)), ABLine.LeftToRightBearing, (rowFromStart + 1) * PlotDimensions.Width);
		GnssPosition topLeft = GeoMath.GetDestinationCoordinate(GeoMath.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing, ((rangeFromStart + 1) * PlotDimensions.Length) + ((rangeFromStart + 0.5) * PlotDimensions.AlleyLength)), ABLine.LeftToRightBearing, rowFromStart * PlotDimensions.Width);

		// Ring order must stay bottom-left, bottom-right, top-right, top-left, because SpatialPlot
		// corner properties read indexes 0 to 3.
		var geometry = new Polygon2D(new Point2D[] { bottomLeft, bottomRight, topRight, topLeft, bottomLeft });

		return new SpatialPlot(plot, geometry);
	}

	/// <summary>
	/// Returns a new <see cref="SpatialPlot" /> encompassing the specified <see cref="Point" />.
	/// </summary>
	/// <param name="position">A <see cref="Point2D"/> encompassed by the desired <see cref="SpatialPlot" />.</param>
	/// <returns>A <see cref="SpatialPlot" /> encompassing the specified <see cref="Point" />.</returns>
	public SpatialPlot GetSpatialPlot(Point2D position)
	{
		PlotPosition plotPosition = GetPlotFromPoint(position);
		// Points in an alley give no plot, so this returns null rather than a plot.
		return plotPosition == null ? null : GetSpatialPlot(plotPosition);
	}

	/// <summary>
	/// Checks whether the plot specified is within this <see cref="FieldRegion" /> and whether it contains the supplied position.
	/// </summary>
	/// <remarks>If the specified plot is not within this <see cref="FieldRegion" />, the results of this function are undefined.</remarks>
	/// <param name="plot">A <see cref="PlotPosition" /> indicating the desired position of a <see cref="SpatialPlot" />.</param>
	/// <param name="point">A <see cref="Point2D" /> that may or may not be encompassed by the provided plot.</param>
	/// <returns><see langword="true"/> when the plot specified contains the <see cref="Point" />; <see langword="false"/> when it does not or when the plot is outside of this region.</returns>
	public bool PlotContainsPoint(PlotPosition plot, Point2D point)
	{
		SpatialPlot spatialPlot = GetSpatialPlot(plot);
		// The position overload never returns null, so this branch does not run for the plot
		// overload used here.
		if (spatialPlot == null)
		{
			return false;
		}

		double distanceToLeft = GeoMath.GetCrossTrackError(spatialPlot.BottomLeft, spatialPlot.BottomRight, point).Meters;
		double distanceToRight = GeoMath.GetCrossTrackError(spatialPlot.TopLeft, spatialPlot.TopRight, point).Meters;
		double distanceToBottom = GeoMath.GetCrossTrackError(spatialPlot.BottomLeft, spatialPlot.TopLeft, point).Meters;
		double distanceToTop = GeoMath.GetCrossTrackError(spatialPlot.BottomRight, spatialPlot.TopRight, point).Meters;
		return (distanceToLeft < RegionInclusionEpsilon && distanceToRight > -RegionInclusionEpsilon
		                                                && distanceToBottom > -RegionInclusionEpsilon
		                                                && distanceToTop < RegionInclusionEpsilon);
	}

	/// <summary>
	/// Updates the bounds of the <see cref="FieldRegion" /> to match the set <see cref="ABLine" />.
	/// </summary>
	private void CalculateExtents()
	{
		// The height counts one full alley per range, half before and half after each plot.
		double height = (PlotDimensions.Length + PlotDimensions.AlleyLength) * Size.RangesDeep;
		double width = PlotDimensions.Width * Size.RowsWide;
		// PointA of the AB line is one corner of the region; the orientation decides which corner
		// and the others are walked from it by width and height.
		switch (ABLine.Orientation)
		{
			case ABLineOrientation.BottomLeftToTopLeft:
			case ABLineOrientation.BottomLeftToBottomRight:
				BottomLeft = ABLine.PointA;
				BottomRight = GeoMath.GetDestinationCoordinate(BottomLeft, ABLine.LeftToRightBearing, width);
				TopRight = GeoMath.GetDestinationCoordinate(BottomRight, ABLine.BottomToTopBearing, height);
				TopLeft = GeoMath.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing, height);
				break;
			case ABLineOrientation.BottomRightToTopRight:
			case ABLineOrientation.BottomRightToBottomLeft:
				BottomRight = ABLine.PointA;
				BottomLeft = GeoMath.GetDestinationCoordinate(BottomRight, ABLine.RightToLeftBearing, width);
				TopRight = GeoMath.GetDestinationCoordinate(BottomRight, ABLine.BottomToTopBearing, height);
				TopLeft = GeoMath.GetDestinationCoordinate(BottomLeft, ABLine.BottomToTopBearing, height);
				break;
			case ABLineOrientation.TopLeftToBottomLeft:
			case ABLineOrientation.TopLeftToTopRight:
				TopLeft = ABLine.PointA;
				TopRight = GeoMath.GetDestinationCoordinate(TopLeft, ABLine.LeftToRightBearing, width);
				BottomRight = GeoMath.GetDestinationCoordinate(TopRight, ABLine.TopToBottomBearing, height);
				BottomLeft = GeoMath.GetDestinationCoordinate(TopLeft, ABLine.TopToBottomBearing, height);
				break;
			case ABLineOrientation.TopRightToBottomRight:
			case ABLineOrientation.TopRightToTopLeft:
				TopRight = ABLine.PointA;
				BottomRight = GeoMath.GetDestinationCoordinate(TopRight, ABLine.TopToBottomBearing, height);
				BottomLeft = GeoMath.GetDestinationCoordinate(BottomRight, ABLine.RightToLeftBearing, width);
				TopLeft = GeoMath.GetDestinationCoordinate(TopRight, ABLine.RightToLeftBearing, width);
				break;
		}

		// The trip margin is half a plot width but never less than half a meter on each side.
		double tripHalfWidth = Math.Max(PlotDimensions.Width / 2, 0.5);

		TripBottomLeft = GeoMath.GetDestinationCoordinate(BottomLeft, ABLine.RightToLeftBearing, tripHalfWidth);
		TripBottomRight = GeoMath.GetDestinationCoordinate(BottomRight, ABLine.LeftToRightBearing, tripHalfWidth);
		TripTopLeft = GeoMath.GetDestinationCoordinate(TopLeft, ABLine.RightToLeftBearing, tripHalfWidth);
		TripTopRight = GeoMath.GetDestinationCoordinate(TopRight, ABLine.LeftToRightBearing, tripHalfWidth);

		Height = height;
		Width = width;

		// close the polygon
		Bounds = new Polygon2D(new[] { BottomLeft, BottomRight, TopRight, TopLeft, BottomLeft });
		TripBounds = new Polygon2D(new[] { TripBottomLeft, TripBottomRight, TripTopRight, TripTopLeft, TripBottomLeft });
	}
}
