using DorneBex.DataSync.Model.Helpers;
using Microsoft.Datasync.Client;
using Newtonsoft.Json;
using AttachmentColumns = DorneBex.DataSync.Model.Helpers.SqlConstants.Columns.Attachment;

namespace DorneBex.DataSync.Model.Entity;

/// <summary>
/// A file attached to a record, with its data when held locally. IsUploaded tells whether the cloud
/// has the data.
/// </summary>
[DataTable(SqlConstants.Tables.Attachment)]
internal record AttachmentEntity(
    string Id,
    [property: JsonProperty(AttachmentColumns.RecordId)] string RecordId,
    [property: JsonProperty(AttachmentColumns.Index)] int Index,
    [property: JsonProperty(AttachmentColumns.Data)] byte[] Data,
    [property: JsonProperty(AttachmentColumns.DisplayName)] string? DisplayName,
    [property: JsonProperty(AttachmentColumns.MimeType)] string MimeType,
    [property: JsonProperty(AttachmentColumns.IsUploaded)] bool? IsUploaded) :
    UintaEntityBase(UintaDataType.Attachment, Id)
{
    private AttachmentEntity() : this(string.Empty, string.Empty, 0, [], null, string.Empty, null) { }
}
