// Replacement for SharpKml.Core (not served): reads KML XML into the SharpKml.Dom element tree.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using SharpKml.Dom;
using SharpKml.Dom.GX;

namespace SharpKml.Base;

/// <summary>
/// Reads only the elements handled below into typed objects and drops everything else, where the
/// library's Parser keeps unrecognised elements as UnknownElement children.
/// </summary>
public sealed class Parser
{
    private static readonly HashSet<string> KmlNamespaces =
    [
        "http://www.opengis.net/kml/2.2",
        "http://earth.google.com/kml/2.0",
        "http://earth.google.com/kml/2.1",
        "http://earth.google.com/kml/2.2",
        "http://www.google.com/kml/ext/2.2"
    ];

    private bool _namespaces;

    /// <summary>
    /// The parsed root: a <see cref="Kml"/> or, for a file without one, its top feature.
    /// </summary>
    public Element? Root { get; private set; }

    /// <summary>
    /// With <paramref name="namespaces"/> set, only elements in the KML namespaces are read and a root outside
    /// them is an error; without it, elements are matched by local name alone.
    /// </summary>
    public void Parse(Stream input, bool namespaces = true)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreComments = true };
        using var reader = XmlReader.Create(input, settings);
        Load(XDocument.Load(reader), namespaces);
    }

    public void ParseString(string xml, bool namespaces)
    {
        Load(XDocument.Parse(xml), namespaces);
    }

    private void Load(XDocument document, bool namespaces)
    {
        _namespaces = namespaces;
        var root = document.Root ?? throw new InvalidOperationException("The KML document is empty");
        if (namespaces && !KmlNamespaces.Contains(root.Name.NamespaceName))
        {
            throw new InvalidOperationException($"Unexpected root element namespace '{root.Name.NamespaceName}'");
        }

        if (root.Name.LocalName == "kml")
        {
            var kml = new Kml();
            kml.Feature = Children(root).Select(ReadFeature).FirstOrDefault(f => f != null);
            Root = kml;
        }
        else
        {
            // Any other root element, such as a lone Point or GroundOverlay, leaves Root null
            // here, where the library would return it as the root element.
            Root = ReadFeature(root);
        }
    }

    private bool IsKml(XElement element) => !_namespaces || KmlNamespaces.Contains(element.Name.NamespaceName);

    private IEnumerable<XElement> Children(XElement element) => element.Elements().Where(IsKml);

    private IEnumerable<XElement> Children(XElement element, string localName) => Children(element).Where(e => e.Name.LocalName == localName);

    private XElement? Child(XElement element, string localName) => Children(element, localName).FirstOrDefault();

    private string? ChildValue(XElement element, string localName) => Child(element, localName)?.Value;

    private static string? Attribute(XElement element, string name) => element.Attribute(name)?.Value;

    private Feature? ReadFeature(XElement element)
    {
        // Overlays, network links and the other feature types the library reads are not matched
        // here and come back as null, so containers drop them.
        Feature? feature = element.Name.LocalName switch
        {
            "Document" => ReadDocument(element),
            "Folder" => ReadContainer(new Folder(), element),
            "Placemark" => ReadPlacemark(element),
            _ => null
        };

        if (feature == null)
            return null;

        feature.Id = Attribute(element, "id");
        foreach (var child in Children(element))
        {
            // Only these members are read; visibility, open, snippet, region, LookAt or Camera and
            // TimeSpan, which the library also keeps, are skipped.
            switch (child.Name.LocalName)
            {
                case "name":
                    feature.Name = child.Value;
                    break;
                case "description":
                    feature.Description = new Description { Text = child.Value };
                    break;
                case "styleUrl":
                    feature.StyleUrl = new Uri(child.Value.Trim(), UriKind.RelativeOrAbsolute);
                    break;
                case "Style":
                    feature.AddStyle(ReadStyle(child));
                    break;
                case "StyleMap":
                    feature.AddStyle(ReadStyleMap(child));
                    break;
                case "ExtendedData":
                    feature.ExtendedData = ReadExtendedData(child);
                    break;
                case "TimeStamp":
                    feature.Time = new Timestamp { Id = Attribute(child, "id"), When = ParseDate(ChildValue(child, "when")) };
                    break;
            }
        }

        return feature;
    }

    private Document ReadDocument(XElement element)
    {
        var document = ReadContainer(new Document(), element);
        foreach (var schemaElement in Children(element, "Schema"))
        {
            var schema = new Schema { Id = Attribute(schemaElement, "id"), Name = Attribute(schemaElement, "name") };
            foreach (var fieldElement in Children(schemaElement, "SimpleField"))
            {
                schema.AddField(new SimpleField
                {
                    FieldType = Attribute(fieldElement, "type"),
                    Name = Attribute(fieldElement, "name"),
                    DisplayName = ChildValue(fieldElement, "displayName")
                });
            }

            document.AddSchema(schema);
        }

        return document;
    }

    private T ReadContainer<T>(T container, XElement element) where T : Container
    {
        foreach (var child in Children(element))
        {
            var feature = ReadFeature(child);
            if (feature != null)
                container.AddFeature(feature);
        }

        return container;
    }

    private Placemark ReadPlacemark(XElement element)
    {
        var placemark = new Placemark();
        placemark.Geometry = Children(element).Select(ReadGeometry).FirstOrDefault(g => g != null);
        return placemark;
    }

    private Geometry? ReadGeometry(XElement element)
    {
        Geometry? geometry;
        // Model and gx:MultiTrack fall through to null here, while the library builds objects for
        // them.
        switch (element.Name.LocalName)
        {
            case "Point":
                geometry = new Point { Coordinate = ParseCoordinates(ChildValue(element, "coordinates")).FirstOrDefault() ?? new Vector() };
                break;
            case "LineString":
                geometry = new LineString { Coordinates = new CoordinateCollection(ParseCoordinates(ChildValue(element, "coordinates"))) };
                break;
            case "LinearRing":
                geometry = ReadLinearRing(element);
                break;
            case "Polygon":
                var polygon = new Polygon();
                var outer = Child(element, "outerBoundaryIs");
                if (outer != null)
                    polygon.OuterBoundary = new OuterBoundary { LinearRing = Child(outer, "LinearRing") is { } ring ? ReadLinearRing(ring) : null };
                foreach (var inner in Children(element, "innerBoundaryIs"))
                {
                    foreach (var ring in Children(inner, "LinearRing"))
                        polygon.AddInnerBoundary(new InnerBoundary { LinearRing = ReadLinearRing(ring) });
                }

                geometry = polygon;
                break;
            case "MultiGeometry":
                var multiple = new MultipleGeometry();
                foreach (var child in Children(element))
                {
                    if (ReadGeometry(child) is { } part)
                        multiple.AddGeometry(part);
                }

                geometry = multiple;
                break;
            case "Track":
                geometry = ReadTrack(element);
                break;
            default:
                return null;
        }

        geometry.Id = Attribute(element, "id");
        return geometry;
    }

    private LinearRing ReadLinearRing(XElement element)
    {
        return new LinearRing { Id = Attribute(element, "id"), Coordinates = new CoordinateCollection(ParseCoordinates(ChildValue(element, "coordinates"))) };
    }

    private Track ReadTrack(XElement element)
    {
        var track = new Track();
        foreach (var child in Children(element))
        {
            switch (child.Name.LocalName)
            {
                case "when":
                    if (ParseDate(child.Value) is { } when)
                        track.AddWhen(when);
                    break;
                case "coord":
                    var coord = ParseNumbers(child.Value);
                    if (coord.Length >= 2)
                        track.AddCoordinate(coord.Length >= 3 ? new Vector(coord[1], coord[0], coord[2]) : new Vector(coord[1], coord[0]));
                    break;
                case "angles":
                    var angles = ParseNumbers(child.Value);
                    track.AddAngle(new Angle(angles.ElementAtOrDefault(0), angles.ElementAtOrDefault(1), angles.ElementAtOrDefault(2)));
                    break;
            }
        }

        return track;
    }

    private Style ReadStyle(XElement element)
    {
        var style = new Style { Id = Attribute(element, "id") };
        foreach (var child in Children(element))
        {
            // Balloon and list styles and the icon's heading, hot spot and colour mode are not
            // read here, though the library parses them.
            switch (child.Name.LocalName)
            {
                case "IconStyle":
                    style.Icon = new IconStyle
                    {
                        Color = ParseColor(ChildValue(child, "color")),
                        Scale = ParseDouble(ChildValue(child, "scale")),
                        Icon = Child(child, "Icon") is { } icon && ChildValue(icon, "href") is { } href ? new Uri(href.Trim(), UriKind.RelativeOrAbsolute) : null
                    };
                    break;
                case "LabelStyle":
                    style.Label = new LabelStyle { Color = ParseColor(ChildValue(child, "color")), Scale = ParseDouble(ChildValue(child, "scale")) };
                    break;
                case "LineStyle":
                    style.Line = new LineStyle { Color = ParseColor(ChildValue(child, "color")), Width = ParseDouble(ChildValue(child, "width")) };
                    break;
                case "PolyStyle":
                    style.Polygon = new PolygonStyle
                    {
                        Color = ParseColor(ChildValue(child, "color")),
                        Fill = ParseBool(ChildValue(child, "fill")),
                        Outline = ParseBool(ChildValue(child, "outline"))
                    };
                    break;
            }
        }

        return style;
    }

    private StyleMapCollection ReadStyleMap(XElement element)
    {
        var map = new StyleMapCollection { Id = Attribute(element, "id") };
        foreach (var pairElement in Children(element, "Pair"))
        {
            var key = ChildValue(pairElement, "key")?.Trim();
            var styleUrl = ChildValue(pairElement, "styleUrl");
            map.Add(new Pair
            {
                Id = Attribute(pairElement, "id"),
                State = key switch
                {
                    "normal" => StyleState.Normal,
                    "highlight" => StyleState.Highlight,
                    _ => null
                },
                StyleUrl = styleUrl != null ? new Uri(styleUrl.Trim(), UriKind.RelativeOrAbsolute) : null,
                Selector = Child(pairElement, "Style") is { } inline ? ReadStyle(inline) : null
            });
        }

        return map;
    }

    private ExtendedData ReadExtendedData(XElement element)
    {
        var extendedData = new ExtendedData();
        foreach (var child in Children(element))
        {
            switch (child.Name.LocalName)
            {
                case "Data":
                    extendedData.AddData(new Data
                    {
                        Id = Attribute(child, "id"),
                        Name = Attribute(child, "name"),
                        DisplayName = ChildValue(child, "displayName"),
                        Value = ChildValue(child, "value")
                    });
                    break;
                case "SchemaData":
                    var schemaData = new SchemaData
                    {
                        Id = Attribute(child, "id"),
                        SchemaUrl = Attribute(child, "schemaUrl") is { } url ? new Uri(url.Trim(), UriKind.RelativeOrAbsolute) : null
                    };
                    foreach (var simple in Children(child, "SimpleData"))
                        schemaData.AddData(new SimpleData { Name = Attribute(simple, "name"), Text = simple.Value });
                    extendedData.AddSchemaData(schemaData);
                    break;
            }
        }

        return extendedData;
    }

    /// <summary>
    /// KML coordinates are "longitude,latitude[,altitude]" tuples separated by white space.
    /// </summary>
    private static IEnumerable<Vector> ParseCoordinates(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            yield break;

        foreach (var tuple in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = tuple.Split(',');
            if (parts.Length < 2 ||
                !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude))
            {
                continue;
            }

            yield return parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var altitude)
                ? new Vector(latitude, longitude, altitude)
                : new Vector(latitude, longitude);
        }
    }

    private static double[] ParseNumbers(string text)
    {
        return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0)
            .ToArray();
    }

    private static double? ParseDouble(string? text)
    {
        return double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static bool? ParseBool(string? text)
    {
        return text?.Trim() switch
        {
            "1" or "true" => true,
            "0" or "false" => false,
            _ => null
        };
    }

    private static Color32? ParseColor(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return Color32.Parse(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static DateTime? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        string[] partialFormats = ["yyyy", "yyyy-MM", "yyyy-MM-dd"];
        if (DateTime.TryParseExact(text.Trim(), partialFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var partial))
            return partial;

        return DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : null;
    }
}
