// Replacement for SharpKml.Core (not served): KML geometries and their coordinates.
using System.Collections;
using SharpKml.Base;

namespace SharpKml.Dom;

public abstract class Geometry : KmlObject
{
}

public class CoordinateCollection : Element, ICollection<Vector>
{
    private readonly List<Vector> _points;

    public CoordinateCollection()
    {
        _points = [];
    }

    public CoordinateCollection(IEnumerable<Vector> points)
    {
        _points = [.. points];
    }

    public int Count => _points.Count;

    public bool IsReadOnly => false;

    public void Add(Vector item) => _points.Add(item);

    public void Clear() => _points.Clear();

    public bool Contains(Vector item) => _points.Contains(item);

    public void CopyTo(Vector[] array, int arrayIndex) => _points.CopyTo(array, arrayIndex);

    public bool Remove(Vector item) => _points.Remove(item);

    public IEnumerator<Vector> GetEnumerator() => _points.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Point : Geometry
{
    public Vector Coordinate { get; set; } = new();
}

public class LineString : Geometry
{
    private CoordinateCollection _coordinates = new();

    public CoordinateCollection Coordinates
    {
        get => _coordinates;
        set => _coordinates = Adopt(this, value)!;
    }
}

public class LinearRing : Geometry
{
    private CoordinateCollection _coordinates = new();

    public CoordinateCollection Coordinates
    {
        get => _coordinates;
        set => _coordinates = Adopt(this, value)!;
    }
}

public class OuterBoundary : Element
{
    private LinearRing? _linearRing;

    public LinearRing? LinearRing
    {
        get => _linearRing;
        set => _linearRing = Adopt(this, value);
    }
}

public class InnerBoundary : Element
{
    private LinearRing? _linearRing;

    public LinearRing? LinearRing
    {
        get => _linearRing;
        set => _linearRing = Adopt(this, value);
    }
}

public class Polygon : Geometry
{
    private OuterBoundary? _outerBoundary;
    private readonly List<InnerBoundary> _innerBoundary = [];

    public OuterBoundary? OuterBoundary
    {
        get => _outerBoundary;
        set => _outerBoundary = Adopt(this, value);
    }

    public IEnumerable<InnerBoundary> InnerBoundary => _innerBoundary;

    public void AddInnerBoundary(InnerBoundary boundary) => _innerBoundary.Add(Adopt(this, boundary)!);
}

public class MultipleGeometry : Geometry
{
    private readonly List<Geometry> _geometry = [];

    public IReadOnlyList<Geometry> Geometry => _geometry;

    public void AddGeometry(Geometry geometry) => _geometry.Add(Adopt(this, geometry)!);
}
