// Replacement for IxMilia.Dxf (not served): hatch and multi-polygon boundary paths as stored in the file.
namespace IxMilia.Dxf.Entities;

public class DxfHatch : DxfEntity
{
    public override string EntityTypeString => "HATCH";

    public string PatternName { get; set; } = string.Empty;

    public bool IsSolid { get; set; }

    public IList<BoundaryPathBase> BoundaryPaths { get; } = new List<BoundaryPathBase>();

    [Flags]
    public enum BoundaryPathType
    {
        None = 0,
        External = 1,
        Polyline = 2,
        Derived = 4,
        Textbox = 8,
        Outermost = 16
    }

    public abstract class BoundaryPathBase
    {
        /// <summary>
        /// Handles (group 330) of the drawing entities the path was built from.
        /// </summary>
        public IList<string> BoundaryHandles { get; } = new List<string>();
    }

    public class PolylineBoundaryPath : BoundaryPathBase
    {
        public bool IsClosed { get; set; }
        public IList<DxfVertex> Vertices { get; } = new List<DxfVertex>();
    }

    public class NonPolylineBoundaryPath : BoundaryPathBase
    {
        public NonPolylineBoundaryPath(BoundaryPathType pathType)
        {
            PathType = pathType;
        }

        public BoundaryPathType PathType { get; set; }
        public IList<BoundaryPathEdgeBase> Edges { get; } = new List<BoundaryPathEdgeBase>();
    }

    public abstract class BoundaryPathEdgeBase
    {
    }

    public class LineBoundaryPathEdge : BoundaryPathEdgeBase
    {
        public DxfPoint StartPoint { get; set; }
        public DxfPoint EndPoint { get; set; }
    }

    public class CircularArcBoundaryPathEdge : BoundaryPathEdgeBase
    {
        public DxfPoint Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public bool IsCounterClockwise { get; set; }
    }

    public class EllipticArcBoundaryPathEdge : BoundaryPathEdgeBase
    {
        public DxfPoint Center { get; set; }
        public DxfVector MajorAxis { get; set; }
        public double MinorAxisRatio { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public bool IsCounterClockwise { get; set; }
    }

    /// <summary>
    /// Spline edges are skipped over by the reader; the importer does not draw them.
    /// </summary>
    public class SplineBoundaryPathEdge : BoundaryPathEdgeBase
    {
    }
}

public class DxfMPolygon : DxfEntity
{
    public override string EntityTypeString => "MPOLYGON";

    public string PatternName { get; set; } = string.Empty;

    public IList<DxfHatch.BoundaryPathBase> BoundaryPaths { get; } = new List<DxfHatch.BoundaryPathBase>();
}
