using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DorneBex.DataSync.Model.Logic;

namespace DorneBex.DataSync.Model.TraitValueTypes;

/// <summary>
/// Values are stored in ITrait.ValueType.
/// </summary>
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum LinkValueTypes
{
    Default = 0,
    List = 1,
    Subsection = 2,
    RelatedTable = 3,
    /// <summary>
    /// Links to a feature record, which like a subsection record belongs to the linking record.
    /// </summary>
    Feature = 4
}
