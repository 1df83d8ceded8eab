// Replacement for IxMilia.Dxf (not served): the entity kinds the DXF importer reads, with the values the file gives them.
namespace IxMilia.Dxf.Entities;

public abstract class DxfEntity
{
    public abstract string EntityTypeString { get; }

    public string Layer { get; set; } = "0";

    public DxfColor Color { get; set; } = DxfColor.ByLayer;

    /// <summary>
    /// Packed 0xRRGGBB true colour (group 420); 0 when the file gives none.
    /// </summary>
    public int Color24Bit { get; set; }

    public override string ToString() => EntityTypeString;
}

public class DxfModelPoint : DxfEntity
{
    public override string EntityTypeString => "POINT";
    public DxfPoint Location { get; set; }
}

public class DxfLine : DxfEntity
{
    public override string EntityTypeString => "LINE";
    public DxfPoint P1 { get; set; }
    public DxfPoint P2 { get; set; }
}

public class DxfLwPolylineVertex
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Bulge { get; set; }
}

public class DxfLwPolyline : DxfEntity
{
    public override string EntityTypeString => "LWPOLYLINE";
    public double Elevation { get; set; }
    public bool IsClosed { get; set; }
    public IList<DxfLwPolylineVertex> Vertices { get; } = new List<DxfLwPolylineVertex>();
}

public class DxfVertex : DxfEntity
{
    public override string EntityTypeString => "VERTEX";
    public DxfPoint Location { get; set; }
    public double Bulge { get; set; }
}

public class DxfPolyline : DxfEntity
{
    public override string EntityTypeString => "POLYLINE";
    public bool IsClosed { get; set; }
    public IList<DxfVertex> Vertices { get; } = new List<DxfVertex>();
}

public class DxfCircle : DxfEntity
{
    public override string EntityTypeString => "CIRCLE";
    public DxfPoint Center { get; set; }
    public double Radius { get; set; }
}

public class DxfArc : DxfEntity
{
    public override string EntityTypeString => "ARC";
    public DxfPoint Center { get; set; }
    public double Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; } = 360;
}

public class DxfEllipse : DxfEntity
{
    public override string EntityTypeString => "ELLIPSE";
    public DxfPoint Center { get; set; }
    /// <summary>Major axis end point, relative to the centre.</summary>
    public DxfVector MajorAxis { get; set; } = DxfVector.XAxis;
    public double MinorAxisRatio { get; set; } = 1;
    public double StartParameter { get; set; }
    public double EndParameter { get; set; } = 2 * Math.PI;
}

/// <summary>
/// Read only for its kind: the importer passes splines over.
/// </summary>
public class DxfSpline : DxfEntity
{
    /// <summary>
    /// No spline data is kept in this stub; IxMilia.Dxf's DxfSpline holds control points, knots and
    /// fit points.
    /// </summary>
    public override string EntityTypeString => "SPLINE";
}

public class DxfText : DxfEntity
{
    public override string EntityTypeString => "TEXT";
    public DxfPoint Location { get; set; }
    public string Value { get; set; } = string.Empty;
    public double TextHeight { get; set; } = 1;
    public double Rotation { get; set; }
}

public class DxfMText : DxfEntity
{
    public override string EntityTypeString => "MTEXT";
    public DxfPoint InsertionPoint { get; set; }
    public string Text { get; set; } = string.Empty;
    public double InitialTextHeight { get; set; } = 1;
}

public class DxfAttribute : DxfEntity
{
    public override string EntityTypeString => "ATTRIB";
    public DxfPoint Location { get; set; }
    public string Value { get; set; } = string.Empty;
    public string AttributeTag { get; set; } = string.Empty;
}

public class DxfAttributeDefinition : DxfEntity
{
    public override string EntityTypeString => "ATTDEF";
    public DxfPoint Location { get; set; }
    public string Value { get; set; } = string.Empty;
    public string TextTag { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
}

public class DxfInsert : DxfEntity
{
    public override string EntityTypeString => "INSERT";
    public string Name { get; set; } = string.Empty;
    public DxfPoint Location { get; set; }
    public double XScaleFactor { get; set; } = 1;
    public double YScaleFactor { get; set; } = 1;
    public double ZScaleFactor { get; set; } = 1;
    public double Rotation { get; set; }
    public IList<DxfAttribute> Attributes { get; } = new List<DxfAttribute>();
    /// <summary>
    /// The entities of the block the insert names, filled in when the file is loaded.
    /// </summary>
    public IList<DxfEntity> Entities { get; internal set; } = new List<DxfEntity>();
}
