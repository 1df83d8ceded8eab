/*
 * Bool traits have one ITrait.ValueType, Default, numbered 0; both JSON libraries use its name.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.TraitValueTypes;

[JsonConverter(typeof(JsonStringEnumConverter<BoolValueTypes>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum BoolValueTypes
{
    Default = 0
}
