/*
 * Kinds of workspace view, Auto through ProjectDetails; Auto is 0 and so the default, and JSON
 * stores names.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.MetaData;

[JsonConverter(typeof(JsonStringEnumConverter<WorkspaceType>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum WorkspaceType
{
    Auto,
    History,
    ToDo,
    Calendar,
    List,
    Map,
    Details,
    Table,
    ProjectDetails
}
