/*
 * Combines ITraitFilter entries through ChainLogic and NestedLogic; JSON writes Or and And as
 * names.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;

namespace DorneBex.DataSync.Model.Logic;

[JsonConverter(typeof(JsonStringEnumConverter<LogicOperator>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum LogicOperator
{
    Or,
    And
}
