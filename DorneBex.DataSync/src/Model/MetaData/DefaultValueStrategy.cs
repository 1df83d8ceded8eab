/*
 * Ways a trait's default value is supplied, Disabled through Retained; JSON carries each member's
 * name rather than its number.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.MetaData;

[JsonConverter(typeof(JsonStringEnumConverter<DefaultValueStrategy>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum DefaultValueStrategy
{
    Disabled,
    Predefined,
    PreviewLast,
    Recent,
    Retained,
}
