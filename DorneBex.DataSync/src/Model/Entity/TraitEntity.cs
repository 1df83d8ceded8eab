/*
 * Describes a trait definition with its name, data type, optional value type, description and
 * related record type id, carried alongside TraitMetaData.
 */
using DorneBex.DataSync.Model.MetaData;
using Microsoft.Datasync.Client;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.Entity;


[DataTable(Helpers.SqlConstants.Tables.Trait)]
internal record class TraitEntity(string Name, int DataType, int? ValueType, string OwnedById) : UintaEntityWithMetaData<TraitMetaData>(UintaDataType.Trait, OwnedById)
{
    internal TraitEntity() : this(string.Empty, 0, default, string.Empty) { }

    [JsonProperty("dataType")]
    public new int DataType { get; init; } = DataType;

    [JsonProperty("valueType")]
    public int? ValueType { get; init; } = ValueType;

    public string? Description { get; init; }

    [JsonProperty("relatedRecordTypeId")]
    public string? RelatedRecordTypeId { get; init; }

    /// <summary>
    /// Setting Type writes through to the integer DataType, so the enum and the stored number never
    /// disagree.
    /// </summary>
    [JsonIgnore]
    public new DataType Type { get => (DataType)DataType; init => DataType = (int)value; }
}
