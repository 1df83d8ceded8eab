/*
 * Holds one project's attachment migration progress as a SQLite row keyed by Id and as JSON, with
 * Status serialized by its enum name rather than a number.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace DorneBex.DataSync;

public class AttachmentMigrationEntity
{
    [PrimaryKey]
    public string? Id { get; set; }
    public string? ProjectId { get; set; }
    public string? StatusUrl { get; set; }
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public AttachmentMigrationStatus Status { get; set; }
    public int? CopiedAttachments { get; set; }
    public int? TotalAttachments { get; set; }
    public DateTimeOffset LastUpdate { get; set; }
}
