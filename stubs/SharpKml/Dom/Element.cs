// Replacement for SharpKml.Core (not served): the KML element tree (features, containers, data, schemas).
using SharpKml.Base;

namespace SharpKml.Dom;

public abstract class Element
{
    public Element? Parent { get; internal set; }

    /// <summary>
    /// Shallow: the copy shares child lists and child elements with the original, whereas the
    /// library's Clone extension makes a deep copy.
    /// </summary>
    internal virtual Element CloneElement()
    {
        var copy = (Element)MemberwiseClone();
        copy.Parent = null;
        return copy;
    }

    /// <summary>
    /// Reparents silently, so a child already under another element is moved over, where the
    /// library's add methods refuse an element that already has a parent.
    /// </summary>
    protected static T? Adopt<T>(Element parent, T? child) where T : Element
    {
        if (child != null)
            child.Parent = parent;
        return child;
    }
}

public abstract class KmlObject : Element
{
    public string? Id { get; set; }
}

public class Kml : Element
{
    private Feature? _feature;

    public Feature? Feature
    {
        get => _feature;
        set => _feature = Adopt(this, value);
    }
}

public class Description : Element
{
    public string? Text { get; set; }
}

public abstract class Feature : KmlObject
{
    private ExtendedData? _extendedData;
    private TimePrimitive? _time;
    private readonly List<StyleSelector> _styles = [];

    public string? Name { get; set; }

    public Description? Description { get; set; }

    public ExtendedData? ExtendedData
    {
        get => _extendedData;
        set => _extendedData = Adopt(this, value);
    }

    public TimePrimitive? Time
    {
        get => _time;
        set => _time = Adopt(this, value);
    }

    public Uri? StyleUrl { get; set; }

    public IEnumerable<StyleSelector> Styles => _styles;

    public void AddStyle(StyleSelector style) => _styles.Add(Adopt(this, style)!);
}

public abstract class Container : Feature
{
    private readonly List<Feature> _features = [];

    public IEnumerable<Feature> Features => _features;

    public void AddFeature(Feature feature) => _features.Add(Adopt(this, feature)!);
}

public class Document : Container
{
    private readonly List<Schema> _schemas = [];

    public IEnumerable<Schema> Schemas => _schemas;

    public void AddSchema(Schema schema) => _schemas.Add(Adopt(this, schema)!);
}

public class Folder : Container
{
}

public class Placemark : Feature
{
    private Geometry? _geometry;

    public Geometry? Geometry
    {
        get => _geometry;
        set => _geometry = Adopt(this, value);
    }
}

public abstract class TimePrimitive : KmlObject
{
}

public class Timestamp : TimePrimitive
{
    public DateTime? When { get; set; }
}

public class ExtendedData : Element
{
    private readonly List<Data> _data = [];
    private readonly List<SchemaData> _schemaData = [];

    public IReadOnlyList<Data> Data => _data;

    public IReadOnlyList<SchemaData> SchemaData => _schemaData;

    public void AddData(Data data) => _data.Add(Adopt(this, data)!);

    public void AddSchemaData(SchemaData data) => _schemaData.Add(Adopt(this, data)!);
}

public class Data : KmlObject
{
    public string? Name { get; set; }

    public string? DisplayName { get; set; }

    public string? Value { get; set; }
}

public class SchemaData : KmlObject
{
    private readonly List<SimpleData> _simpleData = [];

    public Uri? SchemaUrl { get; set; }

    public IReadOnlyList<SimpleData> SimpleData => _simpleData;

    public void AddData(SimpleData data) => _simpleData.Add(Adopt(this, data)!);
}

public class SimpleData : Element
{
    public string? Name { get; set; }

    public string? Text { get; set; }
}

public class Schema : KmlObject
{
    private readonly List<SimpleField> _fields = [];

    public string? Name { get; set; }

    public IEnumerable<SimpleField> Fields => _fields;

    public void AddField(SimpleField field) => _fields.Add(Adopt(this, field)!);
}

public class SimpleField : Element
{
    public string? FieldType { get; set; }

    public string? Name { get; set; }

    public string? DisplayName { get; set; }
}
