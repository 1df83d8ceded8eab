/*
 * Size steps for a style's scale; Normal is 0, so an unset value means Normal, and JSON stores
 * names.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.MetaData;

[JsonConverter(typeof(JsonStringEnumConverter<ScaleSizeOption>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum ScaleSizeOption
{
    Normal,
    ExtraSmall,
    Small,
    Large,
    ExtraLarge
}
