/*
 * ITrait.ValueType codes for decimal traits; only Newtonsoft is set to write them as names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DorneBex.DataSync.Model.Logic;

namespace DorneBex.DataSync.Model.TraitValueTypes;

[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum DecimalValueTypes
{
    Default = 0,
    List = 1
}
