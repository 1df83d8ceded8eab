/*
 * Describes a uinta_record_type row: name, style and owner, plus an optional description and group
 * and subsection parents.
 */
namespace DorneBex.DataSync.Model.Entity;

using DorneBex.DataSync.Model.MetaData;
using Microsoft.Datasync.Client;
using Newtonsoft.Json;

[DataTable("uinta_record_type")]
internal record RecordTypeEntity(string Name, StyleMetaData Style, string OwnedById) :
  UintaEntityWithMetaData<RecordTypeMetaData>(UintaDataType.RecordType, OwnedById)
{
  internal RecordTypeEntity() : this(string.Empty, new(0, string.Empty), string.Empty) { }

  /// <summary>
  /// With no JsonProperty attribute, this serializes under the default name Description rather than
  /// camel case.
  /// </summary>
  public string? Description { get; init; }

  [JsonProperty("groupParentId")]
  public string? GroupParentId { get; init; }

  [JsonProperty("subsectionParentId")]
  public string? SubsectionParentId { get; init; }
}
