using System.Text;
using DorneBex.DataSync.Model.Helpers;
using Newtonsoft.Json;

namespace DorneBex.DataSync.Model.MetaData;

/// <summary>
/// Metadata for an attachment.
/// </summary>
public record AttachmentInfo
{
    private readonly string _id;
    private readonly string _name;
    private readonly byte[]? _thumbnail;

    /// <summary>
    /// Create a new attachment information record.
    /// </summary>
    /// <param name="Id"></param>
    /// <param name="Name"></param>
    /// <param name="Thumbnail"></param>
    public AttachmentInfo(string Id, string Name, byte[]? Thumbnail = default)
    {
        _id = Id;
        _name = Name;
        _thumbnail = Thumbnail;
    }

    /// <summary>
    /// Convert this object to a byte array.
    /// </summary>
    /// <returns></returns>
    public byte[] ToBytes()
    {
        // Serialises through the JsonProperty names below, so the output keys are "id", "name" and
        // "thumb"; "thumb" is left out when the thumbnail is null.
        var serializedRecord = JsonConvert.SerializeObject(this);
        return Encoding.UTF8.GetBytes(serializedRecord);
    }
    
    /// <summary>
    /// Convert a byte array to an attachment data object.
    /// </summary>
    /// <param name="attachmentRecordBytes"></param>
    /// <returns></returns>
    public static AttachmentInfo? FromBytes(byte[]? attachmentRecordBytes)
    {
        // Null and empty arrays both give null instead of reaching the JSON parser.
        if (attachmentRecordBytes?.Length is not > 0) return null;
        var attachmentRecordString = Encoding.UTF8.GetString(attachmentRecordBytes, 0, attachmentRecordBytes.Length);
        // Deserialisation binds to the constructor through the lowercase JSON names, so renaming
        // the constructor parameters or the JsonProperty names can break reading of stored bytes.
        return JsonConvert.DeserializeObject<AttachmentInfo>(attachmentRecordString);
    }
    
    /// <summary>
    /// Create a new attachment metadata.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="thumbnail"></param>
    /// <returns></returns>
    public static AttachmentInfo Create(string name, byte[]? thumbnail = null) => 
        new(UintaId.New(), name, thumbnail);
    
    /// <summary>
    /// Unique id for the attachment.
    /// </summary>
    [JsonProperty("id")]
    public string Id
    {
        get => _id;
        init => _id = value;
    }
    
    /// <summary>
    /// Name of the attachment.
    /// </summary>
    [JsonProperty("name")]
    public string Name
    {
        get => _name;
        init => _name = value;
    }

    /// <summary>
    /// Optional thumbnail image of the attachment.
    /// </summary>
    [JsonProperty("thumb", NullValueHandling = NullValueHandling.Ignore)]
    public byte[]? Thumbnail
    {
        // The array is returned as is, so changes made by a caller are seen by this record and by
        // its copies.
        get => _thumbnail;
        init => _thumbnail = value;
    }

    /// <summary>
    /// Split the attachment information into its parts.
    /// </summary>
    /// <param name="Id"></param>
    /// <param name="Name"></param>
    /// <param name="Thumbnail"></param>
    public void Deconstruct(out string Id, out string Name, out byte[]? Thumbnail)
    {
        Id = this.Id;
        Name = this.Name;
        Thumbnail = this.Thumbnail;
    }
}
