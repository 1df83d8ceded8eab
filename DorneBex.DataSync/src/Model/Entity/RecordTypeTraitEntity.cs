/*
 * Links a record type to a trait for one owner in uinta_record_type_trait, with an optional sort
 * position and related record type.
 */
namespace DorneBex.DataSync.Model.Entity;

using DorneBex.DataSync.Model.MetaData;
using Microsoft.Datasync.Client;
using Newtonsoft.Json;

[DataTable("uinta_record_type_trait")]
internal record RecordTypeTraitEntity(
  [property: JsonProperty("recordTypeId")] string RecordTypeId,
  [property: JsonProperty("traitId")] string TraitId,
  string OwnedById) :
  UintaEntityWithMetaData<RecordTypeTraitMetaData>(UintaDataType.RecordTypeTrait, OwnedById)
{
  /// <summary>
  /// The parameterless form sets every id to an empty string.
  /// </summary>
  internal RecordTypeTraitEntity() : this(string.Empty, string.Empty, string.Empty) { }

  [JsonProperty("sortOrder")]
  public int? SortOrder { get; init; }

  [JsonProperty("relatedRecordTypeId")]
  public string? RelatedRecordTypeId { get; init; }
}
