/*
 * Pairs a plot's range and row with its polygon outline. The corner properties read fixed vertices
 * of the first ring, which assumes the order bottom-left, bottom-right, top-right, top-left that
 * FieldRegion.GetSpatialPlot produces. GetBoundaryIncludingAdjacentAlley grows that outline by
 * half an alley at each end, using the AB line of the FieldCreator region that holds the plot, and
 * caches the result. GetEdgeLine turns pairs of corners into FieldLine values.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;

using DorneBex.Gis.Geometry;

namespace ELBELIA.Alta.Gnss;

public class SpatialPlot : PlotPosition
{
	private Polygon2D _includingAlley;
	private PlotKey _plotKey;

	public SpatialPlot(int range, int row, Polygon2D geometry)
		: base(range, row)
	{ Geometry = geometry; }

	/// <summary>
	/// The null check sits inside the base-call argument, so ArgumentNullException is thrown before
	/// position.Range is read.
	/// </summary>
	public SpatialPlot(PlotPosition position, Polygon2D geometry)
		: base((position ?? throw new ArgumentNullException(nameof(position))).Range, position.Row)
	{
		if (position == null)
		{ throw new ArgumentNullException(nameof(position)); }

		Geometry = geometry;
	}

	internal SpatialPlot(PlotKey plotKey, Polygon2D geometry)
		: base(plotKey.PlotRange, plotKey.PlotRow)
	{ Geometry = geometry; }

	public Point2D BottomLeft
	{
		get
		{
			// Returns null when there is no geometry or no first ring; vertex 0 is the bottom-left
			// corner.
			if (Geometry == null || Geometry.Rings.Count < 1 || Geometry.Rings[0] == null)
			{ return null; }
			return Geometry.Rings[0][0];
		}
	}

	public Point2D BottomRight
	{
		get
		{
			if (Geometry == null || Geometry.Rings.Count < 1 || Geometry.Rings[0] == null)
			{ return null; }
			return Geometry.Rings[0][1];
		}
	}

	public Polygon2D Geometry { get; }

	/// <summary>
	/// Hides the base PlotKey: one is built from Range and Row on first access and then cached.
	/// </summary>
	public new PlotKey PlotKey
	{
		get { return _plotKey ?? (_plotKey = new PlotKey(Range, Row, 0, 0)); }
	}

	public Point2D TopLeft
	{
		get
		{
			if (Geometry == null || Geometry.Rings.Count < 1 || Geometry.Rings[0] == null)
			{ return null; }
			return Geometry.Rings[0][3];
		}
	}

	public Point2D TopRight
	{
		get
		{
			if (Geometry == null || Geometry.Rings.Count < 1 || Geometry.Rings[0] == null)
			{ return null; }
			return Geometry.Rings[0][2];
		}
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}

		if (ReferenceEquals(this, obj))
		{
			return true;
		}

		if (obj.GetType() != GetType())
		{
			// When the other object is not a SpatialPlot, a PlotPosition still gets compared by
			// the base equality.
			return obj is PlotPosition plot && base.Equals(plot);
		}

		return Equals((SpatialPlot)obj);
	}

	public Polygon2D GetBoundaryIncludingAdjacentAlley(FieldCreator field)
	{
		// Because the result is cached, later calls ignore the field argument, even if a different
		// FieldCreator is passed.
		if (_includingAlley != null)
		{
			return _includingAlley;
		}

		// Copy the polygon and orient it properly. 
		FieldABLine abLine = field.GetRegionFromPlot(Range, Row).ABLine;
		PlotDimension dims = field.PlotDimensions;

		var polygon = new List<Point2D>();

		// Starts half an alley below the plot's bottom-left corner and moves up by length plus a
		// full alley. For example, length 5 and alley 1 give a box 6 tall that starts 0.5 below
		// the plot.
		Point2D start = GeoMath.GetDestinationCoordinate(BottomLeft, abLine.TopToBottomBearing, dims.AlleyLength / 2);
		polygon.Add(start);

		Point2D newCoordinate = GeoMath.GetDestinationCoordinate(start, abLine.LeftToRightBearing, dims.Width);
		polygon.Add(newCoordinate);

		Point2D newCoordinate2 = GeoMath.GetDestinationCoordinate(newCoordinate, abLine.BottomToTopBearing, dims.Length + dims.AlleyLength);
		polygon.Add(newCoordinate2);

		Point2D newCoordinate3 = GeoMath.GetDestinationCoordinate(start, abLine.BottomToTopBearing, dims.Length + dims.AlleyLength);
		polygon.Add(newCoordinate3);

		// Repeats the start point to close the ring.
		polygon.Add(start);

		_includingAlley = new Polygon2D(polygon);

		return _includingAlley;
	}

	public FieldLine GetEdgeLine(Edge edge)
	{
		FieldLine edgeLine;
		// Each edge runs in a fixed direction: left goes up, top goes right, right goes down and
		// bottom goes left. This matters because FieldLine equality depends on point order.
		switch (edge)
		{
			case Edge.Left:
				edgeLine = new FieldLine(BottomLeft, TopLeft);
				break;
			case Edge.Right:
				edgeLine = new FieldLine(TopRight, BottomRight);
				break;
			case Edge.Top:
				edgeLine = new FieldLine(TopLeft, TopRight);
				break;
			case Edge.Bottom:
				edgeLine = new FieldLine(BottomRight, BottomLeft);
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(edge), edge, null);

		}

		return edgeLine;
	}

	public override int GetHashCode()
	{
		unchecked
		{
			// Mixes Range and Row into the base hash with the 397 multiplier.
			int hashCode = base.GetHashCode();
			hashCode = (hashCode * 397) ^ Range;
			hashCode = (hashCode * 397) ^ Row;
			return hashCode;
		}
	}

	public override string ToString()
	{
		if (BottomLeft == null)
		{
			return $"{Range}, {Row} (no coordinate)";
		}

		// Prints the bottom-left corner with Y before X, each to six decimals.
		return $"{Range}, {Row} ({BottomLeft.Y:N6}, {BottomLeft.X:N6})";
	}

	protected bool Equals(SpatialPlot other)
	{
		return base.Equals(other) && Range == other.Range
		                          && Row == other.Row;
	}
}
