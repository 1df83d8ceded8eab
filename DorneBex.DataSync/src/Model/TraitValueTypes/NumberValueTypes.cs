/*
 * ValueType codes 0 to 4 for number traits, Default through Sequence; Newtonsoft writes them by
 * name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DorneBex.DataSync.Model.Logic;

namespace DorneBex.DataSync.Model.TraitValueTypes;

[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum NumberValueTypes
{
    Default = 0,
    List = 1,
    Rating = 2,
    Slider = 3,
    Sequence = 4
}
