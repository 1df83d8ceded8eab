/*
 * Holds one trait's values as a JSON array string, together with its update time in Unix
 * milliseconds, version, type and deletion flag. Callers build it from an Array through Create or
 * the Array constructor, both of which serialize with MetaDataBase.Serialize, and read the values
 * back with GetValues.
 */
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.Entity;


internal record class TraitDataEntity : UintaEntityBase, ITraitData
{
    [JsonConstructor]
    public TraitDataEntity(string traitId, long updated, int version, int type, string valuesArrayJson, string? id = null, bool deleted = false)
        : base(UintaDataType.TraitData, id)
    {
        TraitId = traitId;
        Updated = updated;
        Version = version;
        Type = type;
        ValuesArrayJson = valuesArrayJson;
        Deleted = deleted;
    }

    /// <summary>
    /// Chains to the string constructor after serializing the array, so both construction paths
    /// store the same text form.
    /// </summary>
    public TraitDataEntity(string traitId, long updated, int version, int type, Array valuesArrayJson, string? id = null, bool deleted = false)
        : this(traitId, updated, version, type, SerializeValues(valuesArrayJson), id, deleted) { }

    [JsonIgnore]
    public bool HasValues => !string.IsNullOrEmpty(ValuesArrayJson) && ValuesArrayJson != "[]";

    public int Type { get; init; }

    [JsonProperty("time", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public long Updated { get; set; }

    [JsonProperty("values"), JsonConverter(typeof(JsonStringConverter))]
    public string ValuesArrayJson { get; set; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int Version { get; init; }

    [JsonProperty("deleted", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool Deleted { get; init; }

    [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
    public string? DisplayText { get; set; }

    [JsonIgnore]
    public DataType DataType { get => (DataType)Type; init => Type = (int)value; }

    /// <summary>
    /// Reads Updated as milliseconds since the Unix epoch, the same unit Create stores through
    /// ToUnixTimeMilliseconds, so the round trip is exact to the millisecond.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset UpdatedAt => DateTimeOffset.FromUnixTimeMilliseconds(Updated);

    [JsonProperty("traitId")]
    public string TraitId { get; init; }

    public object[] GetValues()
    {
        // A null or "[]" string yields an empty array without parsing, and a null parse result
        // also becomes empty.
        if (ValuesArrayJson is null or "[]")
            return [];

        return JsonConvert.DeserializeObject<object[]>(ValuesArrayJson) ?? [];
    }

    public static string SerializeValues(Array values) => MetaDataBase.Serialize(values);

    public static TraitDataEntity Create(string traitId, DateTimeOffset updatedAt, int version, DataType type, Array values, string? displayText, string? id = default, bool deleted = default)
    {
        // OfType<object> drops null elements and turns any typed array, such as int[], into an
        // object[] before it is serialized.
        values = values.OfType<object>().ToArray();

        return new TraitDataEntity(traitId, updatedAt.ToUnixTimeMilliseconds(), version, (int)type, MetaDataBase.Serialize(values), id, deleted)
        {
            DisplayText = displayText,
        };
    }
}
