/*
 * Row type for the "uinta__entity" SQLite table, holding one entity's JSON text, its data type and
 * its id. The column constants double as JSON property names, so the stored rows and the
 * serialized JSON use identical keys.
 */
using Newtonsoft.Json;
using SQLite;

// ReSharper disable once CheckNamespace
namespace DorneBex.DataSync;

[Table("uinta__entity")]
public record UintaEntityMetaData
{

    public const string EntityColumn = "entity";
    public const string IdColumn = "id";
    public const string TypeColumn = "type";

    [JsonProperty(EntityColumn)]
    [Column(EntityColumn)]
    public string? EntityJson { get; init; }

    [JsonProperty(TypeColumn)]
    [Column(TypeColumn)]
    public UintaDataType EntityType { get; init; }

    [JsonProperty(IdColumn)]
    [Column(IdColumn)]
    public string? Id { get; init; }
}
