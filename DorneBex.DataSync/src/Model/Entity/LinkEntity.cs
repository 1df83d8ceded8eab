/*
 * Sync table row linking a record through a record type trait to a target record, with an optional
 * index; the JSON names of the three ids are set explicitly.
 */
using System;
using Microsoft.Datasync.Client;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.Entity;

[DataTable("uinta_link")]
internal record LinkEntity(
    [property: JsonProperty("recordTypeTraitId")] string RecordTypeTraitId,
    [property: JsonProperty("recordId")] string RecordId,
    [property: JsonProperty("targetRecordId")] string TargetRecordId,
    int? Index) : UintaEntityBase
{
    private LinkEntity() : this(string.Empty, string.Empty, string.Empty, null)
    {
        // Intended for serializers
    }
}
