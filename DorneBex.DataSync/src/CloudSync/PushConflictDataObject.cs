/*
 * A UintaObject record that also holds the local created and updated times, the server update time
 * and the version of a stored entity. OnUpdate copies these values from the entity and reports
 * whether any of them changed. The record also reports every existing related object as active.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using Newtonsoft.Json;

namespace DorneBex.DataSync.CloudSync;

public record PushConflictDataObject : UintaObject
{
    public PushConflictDataObject(UintaObject original)
        : base(original)
    {
    }

    internal PushConflictDataObject(UintaEntityBase entity, DataStorage storage)
        : base(entity, storage)
    {
    }

    [JsonConstructor]
    public PushConflictDataObject(UintaDataType entityType, string? id = null)
        : base(entityType, id)
    {
    }

    public DateTimeOffset? LocalCreated { get; set; }

    public DateTimeOffset? LocalUpdated { get; set; }

    public DateTimeOffset? UpdatedAt { get; set; }

    public string? Version { get; set; }

    internal override bool AllExistingRelatedObjectsAreActive => true;

    /// <summary>
    /// Takes the timestamps and version of the stored row.
    /// </summary>
    internal override bool OnUpdate(UintaEntityBase entity, ICachedDataStorage storage)
    {
        // Only a UintaEntity carries local timestamps; for any other entity the current values are
        // kept, so they never count as a change.
        var (localCreated, localUpdated) = entity is UintaEntity owned ? (owned.LocalCreated, owned.LocalUpdated) : (LocalCreated, LocalUpdated);
        // The comparison runs before the assignments below overwrite the values; a change in any
        // one of the four, such as only the Version differing, returns true.
        var changed = localCreated != LocalCreated || localUpdated != LocalUpdated || entity.Version != Version || entity.UpdatedAt != UpdatedAt;
        LocalCreated = localCreated;
        LocalUpdated = localUpdated;
        Version = entity.Version;
        UpdatedAt = entity.UpdatedAt;
        return changed;
    }
}
