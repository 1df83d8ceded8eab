/*
 * Describes a template data row, keeping its type as a raw int for serialization while DataType
 * exposes the same value as TemplateDataType; it also carries an optional index, trait id and
 * record type id.
 */
using DorneBex.DataSync.Model.MetaData;
using Microsoft.Datasync.Client;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.Entity;


[DataTable(Helpers.SqlConstants.Tables.TemplateData)]
internal record class TemplateDataEntity(int Type, string OwnedById) : UintaEntityWithMetaData<MetaDataBase>(UintaDataType.TemplateData, OwnedById)
{
    internal TemplateDataEntity() : this(0, string.Empty) { }

    [JsonIgnore]
    public TemplateDataType DataType { get => (TemplateDataType)Type; init => Type = (int)value; }

    public long? Index { get; init; }

    [JsonProperty("traitId")]
    public string? TraitId { get; init; }

    [JsonProperty("recordTypeId")]
    public string? RecordTypeId { get; init; }
}
