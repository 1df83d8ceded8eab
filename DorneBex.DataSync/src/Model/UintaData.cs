using DorneBex.DataSync.Model.Entity;
using System;
using System.Text;
using System.Threading.Tasks;

namespace DorneBex.DataSync.Model;
    
/// <summary>
/// A Uinta-based object that has additional meta data and follows standard Uinta rules. Every object you want to use must derive off this type.
/// </summary>
public abstract record UintaData : UintaObject, IDisposable
{
    private DateTimeOffset _localCreated;
    private DateTimeOffset _localUpdated;
    private IProjectUser? _ownedBy;
    private IProjectUser? _updatedBy;
    private string? _ownedById;

    private string? _reservedName;
    private string? _updatedById;

    /// <summary>
    /// Each subtype compares and copies its own fields here. It is called from the sealed base
    /// OnUpdate after the shared fields have been handled.
    /// </summary>
    internal abstract bool OnUpdate(UintaEntity entity, ICachedDataStorage storage);

    #region Properties

    /// <summary>
    /// The local created date, not an API value.
    /// </summary>
    public DateTimeOffset LocalCreated
    {
        get => _localCreated;
        init => _localCreated = value;
    }

    /// <summary>
    /// The date this object was modified.
    /// </summary>
    public DateTimeOffset LocalUpdated
    {
        get => _localUpdated;
        init => _localUpdated = value;
    }

    /// <summary>
    /// Some objects have special names used by mobile (i.e. UintaLabel).
    /// </summary>
    public string? ReservedName
    {
        get => _reservedName;
        init => _reservedName = value;
    }

    /// <summary>
    /// Unique id of the last user to update this object.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("updatedBy")]
    public string? UpdatedById
    {
        get => _updatedById;
        init => _updatedById = value;
    }

    /// <summary>
    /// Unique id of the user to originally add this object.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("ownedBy")]
    public string? OwnedById
    {
        get => _ownedById;
        init => _ownedById = value;
    }
    #endregion

    /// <summary>
    /// Only the owner id is restored here; timestamps and the updater come from OnUpdate.
    /// </summary>
    internal UintaData(UintaEntity entity, ICachedDataStorage storage) : base(entity, storage)
    {
        _ownedById = entity.OwnedById;
    }

    /// <summary>
    /// Creates a new object with the given values.
    /// </summary>
    /// <param name="entityType"></param>
    /// <param name="ownedById"></param>
    /// <param name="id"></param>
    /// <param name="reservedName"></param>
    protected UintaData(UintaDataType entityType, string? ownedById = null, string? id = null, string? reservedName = null) : base(entityType, id)
    {
        // A new object starts with the updater equal to the owner.
        UpdatedById = _ownedById = ownedById;
        // Created and updated start equal and at millisecond precision, so a later comparison with
        // stored values does not fail on sub-millisecond ticks.
        LocalUpdated = LocalCreated = EntityExtensions.ToMillisecondPrecision(DateTimeOffset.Now);
        ReservedName = reservedName;
    }

    /// <summary/>
    protected UintaData(UintaDataType entityType, IProjectUser? ownedBy, string? id = null) : this(entityType, ownedBy?.Id, id)
    {
        // The user objects are cached so that FetchOwnedBy and FetchUpdatedBy return them without
        // looking them up in storage.
        _updatedBy = _ownedBy = ownedBy;
    }

    /// <inheritdoc/>
    public override int GetHashCode() => base.GetHashCode();

    #region Queries

    /// <summary>
    /// Fetch a local user object for this object's ownedBy value. If unable to fetch the IProjectUser, returns null.
    /// </summary>
    /// <returns></returns>
    public async Task<IProjectUser?> FetchOwnedBy()
    {
        if (_ownedBy is not null)
            return _ownedBy;
            
        if (OwnedById is null)
            return null;

        _ownedBy = Storage is null ? null : await Storage.GetUser(OwnedById);
        return _ownedBy;
    }

    /// <summary>
    /// Fetch a local user object for this object's updatedBy value. If unable to fetch the IProjectUser, returns null.
    /// </summary>
    /// <returns></returns>
    public async Task<IProjectUser?> FetchUpdatedBy()
    {
        if (_updatedBy is not null)
            return _updatedBy;
            
        // A null result from GetUser is stored as well, so a user that is not found is looked up
        // again on the next call.
        _updatedBy = UpdatedById is null || Storage is null ? null : await Storage.GetUser(UpdatedById);
        return _updatedBy;
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _ownedBy = null;
            _updatedBy = null;
        }
        base.Dispose(disposing);
    }
    #endregion

    #region Changes

    /// <summary>
    /// Called when the object needs to update to handle possible changes.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="storage"></param>
    /// <returns></returns>
    internal sealed override bool OnUpdate(UintaEntityBase data, ICachedDataStorage storage)
    {
        var entity = (UintaEntity)data;
        // The shared fields are compared before they are overwritten. ReservedName is copied but
        // does not count as a change.
        var changedBase = _localCreated != entity.LocalCreated ||
                          _localUpdated != entity.LocalUpdated ||
                          OwnedById != entity.OwnedById ||
                          UpdatedById != entity.UpdatedById;

        _localCreated = entity.LocalCreated;
        _localUpdated = entity.LocalUpdated;
        _reservedName = entity.ReservedName;

        if (OwnedById != entity.OwnedById)
        {
            _ownedById = entity.OwnedById;
            // The owner is looked up in the cache only. When the id becomes null, the old _ownedBy
            // object is cleared too.
            _ownedBy = entity.OwnedById is not null ? storage.TryGetFromCache<IProjectUser>(entity.OwnedById) : null;
        }

        if (UpdatedById != entity.UpdatedById)
        {
            _updatedById = entity.UpdatedById;
            // Like the owner, the updater object is cleared when the new id is null.
            _updatedBy = entity.UpdatedById is not null ? storage.TryGetFromCache<IProjectUser>(entity.UpdatedById) : null;
        }

        // The subtype update runs first so that it always runs, because || would skip it if
        // changedBase were checked first.
        return OnUpdate(entity, storage) || changedBase;
    }
    #endregion

    #region Printing
    /// <summary>
    /// Tells you the members of this object in this format {UintaData { ...members }}.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("UintaData");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("LocalCreated = ");
        builder.Append(LocalCreated.ToString());
        builder.Append(", LocalUpdated = ");
        builder.Append(LocalUpdated.ToString());
        builder.Append(", ReservedName = ");
        builder.Append(ReservedName);
        builder.Append(", UpdatedById = ");
        builder.Append(UpdatedById);
        builder.Append(", OwnedById = ");
        builder.Append(OwnedById);
        return true;
    }
    #endregion
}
