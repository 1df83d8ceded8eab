/*
 * ITrait.ValueType choices for blob traits: Default is 0 and List is 1; JSON carries the names.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.TraitValueTypes;

[JsonConverter(typeof(JsonStringEnumConverter<BlobValueTypes>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum BlobValueTypes
{
    Default = 0,
    List = 1
}
