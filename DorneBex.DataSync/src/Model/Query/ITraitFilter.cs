using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DorneBex.DataSync.Model.Logic;


namespace DorneBex.DataSync.Model.Query;

/// <summary>
/// Contains two comparable items and a comparison method joining them together, used to provide filtering
/// when querying data-backed objects.
/// </summary>
public interface ITraitFilter
{
    /// <summary>
    /// Id of the trait whose value the filter tests.
    /// </summary>
    [JsonProperty("trait_id")]
    string TraitId { get; }
    /// <summary>
    /// Can be applied to query only records with certain trait values
    /// </summary>
    [JsonProperty("type")]
    DataType? TraitDataType { get; }

    /// <summary>
    /// Comparison uses its own converter, so legacy "comparison:type" strings can still be read.
    /// </summary>
    [JsonConverter(typeof(ComparisonSerializationConverter)), JsonProperty("comparison")]
    Comparison Comparison { get; }
    [JsonProperty("value")]
    object Value { get; }

    /// <summary>
    /// Sets how this filter joins with the one before it in the list.
    /// </summary>
    [JsonProperty("logic_chain"), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
    LogicOperator ChainLogic { get; }

    /// <summary>
    /// Sets how NestedFilters join with each other. Null when there are no nested filters.
    /// </summary>
    [JsonProperty("logic_nest"), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
    LogicOperator? NestedLogic { get; }

    /// <summary>
    /// Null or empty means this is a leaf filter.
    /// </summary>
    [JsonProperty("filters")]
    IReadOnlyList<TraitFilter>? NestedFilters { get; }
    /// <summary>
    /// The System.Text.Json attribute leaves it out only when null. Newtonsoft still writes it
    /// under "displayName".
    /// </summary>
    [JsonProperty("displayName"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? DisplayName { get; set; }
}
