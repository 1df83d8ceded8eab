/*
 * The ITrait.ValueType choice for attachment traits: only Attachments, numbered 0; JSON carries
 * the name.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.TraitValueTypes;

[JsonConverter(typeof(JsonStringEnumConverter<AttachmentValueTypes>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum AttachmentValueTypes
{
    Attachments = 0
}
