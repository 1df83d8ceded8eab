namespace DorneBex.Gis.Geometry;

/// <summary>
/// A grid of plots laid out from an origin corner: <see cref="RowVector"/> and
/// <see cref="ColumnVector"/> are the full-length edges of the grid from <see cref="Origin"/>,
/// divided into <see cref="Columns"/> by <see cref="Rows"/> cells. As a geometry it is the outline
/// of that area.
/// </summary>
public class Grid3D : IGeometry
{
    public Grid3D(Point3D origin, GridOriginType originType, Point3D rowVector, Point3D columnVector, int columns, int rows,
        double columnWidth, double rowHeight, double columnSpacing, double rowSpacing)
    {
        Origin = origin;
        OriginType = originType;
        RowVector = rowVector;
        ColumnVector = columnVector;
        Columns = columns;
        Rows = rows;
        ColumnWidth = columnWidth;
        RowHeight = rowHeight;
        ColumnSpacing = columnSpacing;
        RowSpacing = rowSpacing;
    }

    public Point3D Origin { get; }

    public GridOriginType OriginType { get; }

    public Point3D RowVector { get; }

    public Point3D ColumnVector { get; }

    public int Columns { get; }

    public int Rows { get; }

    public double ColumnWidth { get; }

    public double RowHeight { get; }

    public double ColumnSpacing { get; }

    public double RowSpacing { get; }

    public GeometryType GeometryType => GeometryType.Grid3D;

    public byte[] ToWkb() => ToOutline().ToWkb();

    public string ToWKt() => ToOutline().ToWKt();

    /// <summary>
    /// The closed ring origin, origin + row vector, the far corner, origin + column vector.
    /// </summary>
    private Polygon3D ToOutline()
    {
        Point3D Offset(double rows, double columns) => new(
            Origin.X + rows * RowVector.X + columns * ColumnVector.X,
            Origin.Y + rows * RowVector.Y + columns * ColumnVector.Y,
            Origin.Z + rows * RowVector.Z + columns * ColumnVector.Z);

        return new Polygon3D(new List<Point3D> { Offset(0, 0), Offset(1, 0), Offset(1, 1), Offset(0, 1), Offset(0, 0) });
    }
}
