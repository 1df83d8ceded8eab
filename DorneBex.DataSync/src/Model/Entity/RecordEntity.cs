/*
 * Describes a row of the uinta_record table. Newtonsoft.Json reads and writes it under camel-case
 * names. The record's trait values are kept as a single JSON string. It also carries optional
 * bounds, style, an archive flag and a subsection parent, each null when not sent.
 */
namespace DorneBex.DataSync.Model.Entity;

using DorneBex.DataSync.Model.MetaData;
using Microsoft.Datasync.Client;
using Newtonsoft.Json;

[DataTable("uinta_record")]
internal record RecordEntity(
  [property: JsonProperty("recordTypeId")] string RecordTypeId,
  [property: JsonProperty("name")] string Name,
  [property: JsonProperty("traitData")] string TraitDataJson,
  [property: JsonProperty("recordDate")] DateTimeOffset RecordDate,
  string OwnedById) :
  UintaEntityWithMetaData<RecordMetaData>(UintaDataType.Record, OwnedById)
{
  /// <summary>
  /// Fills the required values with empty strings and the current local time.
  /// </summary>
  private RecordEntity() : this(string.Empty, string.Empty, string.Empty, DateTimeOffset.Now, string.Empty) { }

  /// <summary>
  /// This is the only settable extra; the others are init-only.
  /// </summary>
  [JsonProperty("archived")]
  public bool? Archived { get; set; }

  [JsonProperty("maxX")]
  public double? MaxX { get; init; }

  [JsonProperty("maxY")]
  public double? MaxY { get; init; }

  [JsonProperty("minX")]
  public double? MinX { get; init; }

  [JsonProperty("minY")]
  public double? MinY { get; init; }

  [JsonProperty("style")]
  public StyleMetaData? Style { get; init; }

  [JsonProperty("subsectionParentId")]
  public string? SubsectionParentId { get; init; }
}
