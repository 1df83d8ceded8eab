/*
 * Bit flags naming which style parts apply; they combine, so Color | Icon is 3, and All = 65535
 * sets the low 16 bits.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.MetaData;

[JsonConverter(typeof(JsonStringEnumConverter<StyleProperties>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
[Flags]
public enum StyleProperties
{
    None = 0,
    Color = 1,
    Icon = 2,
    Opacity = 4,
    Scale = 8,
    StrokeThickness = 16,
    Stroke = 32,
    LineStyle = 64,
    All = 65535
}
