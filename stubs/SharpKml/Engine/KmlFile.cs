// Replacement for SharpKml.Core (not served): loads a KML file, checking its namespace.
using SharpKml.Base;
using SharpKml.Dom;

namespace SharpKml.Engine;

public sealed class KmlFile
{
    private KmlFile(Element root)
    {
        Root = root;
    }

    public Element Root { get; }

    public static KmlFile Load(Stream input)
    {
        var parser = new Parser();
        parser.Parse(input, true);
        return new KmlFile(parser.Root ?? throw new InvalidOperationException("The KML file has no root element"));
    }
}

public static class ElementExtensions
{
    /// <summary>
    /// Copies an element; a style's sub-styles are copied with it. The copy has no parent.
    /// </summary>
    public static T Clone<T>(this T element) where T : Element => (T)element.CloneElement();
}
