using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DorneBex.DataSync.Model.Logic;

namespace DorneBex.DataSync.Model.TraitValueTypes;

[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum LogicValueTypes
{
    Default = 0,
    /// <summary>
    /// 1 is left unused. Stored values must keep this exact number.
    /// </summary>
    ConditionalLogic = 2,
    /// <summary>
    /// A logic trait whose value is a text chosen from its select list.
    /// </summary>
    Text = 3
}
