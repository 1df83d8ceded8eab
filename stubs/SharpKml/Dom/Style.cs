// Replacement for SharpKml.Core (not served): styles and style maps.
using System.Collections;
using SharpKml.Base;

namespace SharpKml.Dom;

public abstract class StyleSelector : KmlObject
{
}

public abstract class ColorStyle : KmlObject
{
    public Color32? Color { get; set; }
}

public class IconStyle : ColorStyle
{
    public double? Scale { get; set; }

    public Uri? Icon { get; set; }
}

public class LabelStyle : ColorStyle
{
    public double? Scale { get; set; }
}

public class LineStyle : ColorStyle
{
    public double? Width { get; set; }
}

public class PolygonStyle : ColorStyle
{
    public bool? Fill { get; set; }

    public bool? Outline { get; set; }
}

public class Style : StyleSelector
{
    public IconStyle? Icon { get; set; }

    public LabelStyle? Label { get; set; }

    public LineStyle? Line { get; set; }

    public PolygonStyle? Polygon { get; set; }

    internal override Element CloneElement()
    {
        var copy = (Style)base.CloneElement();
        copy.Icon = (IconStyle?)Icon?.CloneElement();
        copy.Label = (LabelStyle?)Label?.CloneElement();
        copy.Line = (LineStyle?)Line?.CloneElement();
        copy.Polygon = (PolygonStyle?)Polygon?.CloneElement();
        return copy;
    }
}

public enum StyleState
{
    Normal,
    Highlight
}

public class Pair : KmlObject
{
    public StyleState? State { get; set; }

    public Uri? StyleUrl { get; set; }

    public StyleSelector? Selector { get; set; }
}

public class StyleMapCollection : StyleSelector, IEnumerable<Pair>
{
    private readonly List<Pair> _pairs = [];

    public IReadOnlyList<Pair> Children => _pairs;

    public void Add(Pair pair) => _pairs.Add(Adopt(this, pair)!);

    public IEnumerator<Pair> GetEnumerator() => _pairs.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
