using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Model;

/// <summary>
/// A template data row whose metadata holds one value of <typeparamref name="T"/>: the value's JSON
/// properties are the metadata entries.
/// </summary>
public abstract record TemplateData<T> : TemplateDataWrapper
{
    private readonly TemplateData _data;

    protected TemplateData(TemplateData data)
    {
        _data = data;
    }

    public override TemplateData Data => _data;

    /// <summary>
    /// The value read from the metadata; default when the row has none.
    /// </summary>
    public T? Value => Data.MetaData == null ? default : JObject.FromObject(Data.MetaData, Serializer).ToObject<T>(Serializer);

    /// <summary>
    /// The metadata entries that hold <paramref name="value"/>.
    /// </summary>
    protected static IReadOnlyDictionary<string, object?> ToMetaData(T value)
        => JObject.FromObject(value!, Serializer).ToObject<Dictionary<string, object?>>(Serializer)!;
}
