/*
 * Actions that conditional logic can apply, such as showing, hiding or styling; both JSON
 * libraries exchange them by member name.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.Logic;

[JsonConverter(typeof(JsonStringEnumConverter<ConditionalActionType>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum ConditionalActionType
{
    Show,
    Hide,
    SetValue,
    MakeRequired,
    MakeUnrequired,
    SetStyle,
    ClearStyle,
}
