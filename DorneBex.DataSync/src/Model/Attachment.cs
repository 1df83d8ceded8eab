/*
 * Wraps an AttachmentEntity as a synced object and exposes its fields read-only. An object is
 * built either from an existing entity with its storage, or from attachment trait data, where the
 * index picks an AttachmentInfo whose Id becomes both the object Id and the new entity's Id.
 * UpdateWith returns a copy carrying a modified entity, while OnUpdate swaps in an entity
 * delivered from outside.
 */
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using System;
using System.Linq;

namespace DorneBex.DataSync.Model;

public sealed record Attachment : UintaObject
{
    private AttachmentEntity _entity;

    internal Attachment(AttachmentEntity attachment, ICachedDataStorage storage) : base(attachment, storage)
    {
        Entity = attachment;
    }

    /// <summary>
    /// Resolves the AttachmentInfo from the record's trait data and takes the record id from the
    /// record itself.
    /// </summary>
    public Attachment(RecordData<AttachmentTraitData> traitData, int index, byte[] data, string? displayName, string mimeType): this(GetAttachmentInfo(traitData.TraitData, index), traitData.Record.Id, index, data, displayName, mimeType)
    {
    }

    public Attachment(AttachmentTraitData traitData, string recordId, int index, byte[] data, string? displayName, string mimeType, bool? uploaded = null): this(GetAttachmentInfo(traitData, index), recordId, index, data, displayName, mimeType, uploaded)
    {
    }

    private static AttachmentInfo GetAttachmentInfo(AttachmentTraitData traitData, int index)
    {
        return traitData.Values[index];
    }

    /// <summary>
    /// The base constructor runs first, so Id already holds the info's Id when the entity is
    /// created from it.
    /// </summary>
    public Attachment(AttachmentInfo recordInfo, string recordId, int index, byte[] data, string? displayName, string mimeType, bool? uploaded = null): base(UintaDataType.Attachment, GetAttachmentId(recordInfo))
    {
        Entity = new AttachmentEntity(Id, recordId, index, data, displayName, mimeType, uploaded);
    }

    /// <summary>
    /// Arguments left null keep the current value, so this cannot clear DisplayName or IsUploaded;
    /// the copy made by with shares everything else with this object, and only its Entity is
    /// replaced.
    /// </summary>
    public Attachment UpdateWith(byte[]? data = null, string? displayName = null, int? index = null, bool? uploaded = null, string? mimeType = null, string? recordId = null)
    {
        Attachment newObj = this with { };
        newObj.Entity = Entity with
        {
            Data = data ?? Entity.Data,
            DisplayName = displayName ?? Entity.DisplayName,
            Index = index ?? Entity.Index,
            IsUploaded = uploaded ?? Entity.IsUploaded,
            MimeType = mimeType ?? Entity.MimeType,
            RecordId = recordId ?? Entity.RecordId,
        };
        return newObj;
    }

    internal AttachmentEntity Entity
    {
        get => _entity;
        private set => _entity = value;
    }

    public byte[] Data { get => Entity.Data; }
    public string? DisplayName { get => Entity.DisplayName; }
    public int Index { get => Entity.Index; }
    public bool? IsUploaded { get => Entity.IsUploaded; }
    public string MimeType { get => Entity.MimeType; }
    public string RecordId { get => Entity.RecordId; }

    internal override bool AllExistingRelatedObjectsAreActive => true;

    internal override bool OnUpdate(UintaEntityBase entity, ICachedDataStorage storage)
    {
        var newEntity = (AttachmentEntity)entity;
        // Returns true only when the incoming entity differs, telling the caller the object
        // changed.
        if(Entity != newEntity)
        {
            Entity = newEntity;
            return true;
        }
        return false;
    }

    public static string GetAttachmentId(AttachmentTraitData data, int index)
    {
        return data.Values[index].Id;
    }

    public static string GetAttachmentId(AttachmentInfo record)
    {
        return record.Id;
    }
}
