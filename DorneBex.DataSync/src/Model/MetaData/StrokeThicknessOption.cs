/*
 * Stroke widths for styling; None is 0, so an unset value reads as None, and JSON stores names.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.MetaData;

[JsonConverter(typeof(JsonStringEnumConverter<StrokeThicknessOption>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum StrokeThicknessOption
{
    None,
    Thin,
    Medium,
    Thick
}
