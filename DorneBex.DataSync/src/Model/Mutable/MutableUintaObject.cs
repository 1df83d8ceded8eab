using System.Text;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.Entity;

namespace DorneBex.DataSync.Model.Mutable;

/// <summary>
/// Base mutable uinta object.
/// </summary>
public abstract record MutableUintaObject<T> : IMutableUintaObject<T> where T : UintaObject
{
    /// <summary>
    /// Create a mutable uinta object based on an existing object.
    /// </summary>
    /// <param name="original">Original object to base on.</param>
    protected MutableUintaObject(T original)
    {
        Original = original;
        Id = original.Id;
    }
    
    /// <summary>
    /// Create a new mutable uinta object based on an existing mutable object.
    /// </summary>
    /// <param name="original">Original object to base on.</param>
    protected MutableUintaObject(MutableUintaObject<T> original)
    {
        Original = original.Original;
        Id = original.Id;
        EntityType = original.EntityType;
    }
    
    /// <summary>
    /// Create a new set of object data.
    /// </summary>
    protected MutableUintaObject()
    {
        Id = UintaId.New();
    }
    
    /// <summary>
    /// Get if there are changes to the object since the last load or save was made.
    /// </summary>
    public bool GetHasChanges()
    {
        // The null check guards objects made by the parameterless constructor, which never sets
        // Original; such objects always count as changed.
        if (Original == null!) return true;
        // A changed Id means this copy would be saved as a different object, so it counts as a
        // change even if the contents match.
        if (Original.Id != Id) return true;
        // An inactive original is treated as changed so that saving re-creates or revives it.
        if (!Original.IsActive) return true;
        return CompareIfChanged(Original, ToImmutableObject());
    }
    
    /// <summary>
    /// Compare the two UintaData objects if the contents have been modified.
    /// </summary>
    /// <param name="original">Original UintaData object.</param>
    /// <param name="currentState">Modified object.</param>
    /// <returns>True if the data was changed.</returns>
    protected virtual bool CompareIfChanged(T original, T currentState)
    {
        // A quick equality check on the records first; only if they differ are both converted to
        // entities, so differences that disappear in the entity form are not reported.
        if (original == currentState) return false;
        var oldConvert = original.ToEntity();
        var newConvert = currentState.ToEntity();
        return oldConvert != newConvert;
    }

    /// <inheritdoc />
    UintaObject IMutableUintaObject.ToImmutableObject() => ToImmutableObject();

    /// <summary>
    /// Create an immutable version of the object as it currently stands.
    /// </summary>
    public abstract T ToImmutableObject();

    /// <summary>
    /// The original source object that this mutable object is based on.
    /// </summary>
    public T Original { get; protected set; }
    
    /// <inheritdoc />
    public string Id { get; set; }
    
    /// <inheritdoc />
    public UintaDataType EntityType { get; } = UintaDataTypeExtensions.GetDataType<T>();
    
    /// <inheritdoc />
    UintaObject IMutableUintaObject.Original => Original;
    
    /// <inheritdoc />
    public async Task<bool?> ExistInDatabase(IDataStorage? storage)
    {
        // An active original is taken as proof of existence without asking storage.
        if (Original is { IsActive: true }) return true;
        // When no storage is given, the original's storage is used; null means existence could not
        // be determined, not that the object is missing.
        storage ??= Original?.Storage;
        if (storage is null) return null;
        return await storage.Exists(EntityType, Id);
    }
}

/// <summary>
/// Base data object that can be persisted to disk.
/// </summary>
/// <typeparam name="T">Type of data this represents.</typeparam>
public abstract record MutableUintaData<T> : MutableUintaObject<T> where T : UintaData
{
    /// <inheritdoc />
    protected MutableUintaData(T original) : base(original)
    {
        ReservedName = original.ReservedName;
    }

    /// <summary>
    /// Create a copied object.
    /// </summary>
    /// <param name="original">Object to base on.</param>
    protected MutableUintaData(MutableUintaData<T> original) : base(original)
    {
        ReservedName = original.ReservedName;
    }

    /// <summary>
    /// Create a new object.
    /// </summary>
    protected MutableUintaData() { }

    /// <summary>
    /// The reserved names of data object.
    /// </summary>
    public string? ReservedName { get; set; }

    /// <inheritdoc />
    protected override bool CompareIfChanged(T original, T currentState)
    {
        // A differing local update stamp counts as a change before the content comparison is run.
        if (original.LocalUpdated != currentState.LocalUpdated) return true;
        return base.CompareIfChanged(original, currentState);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("MutableUintaData");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
            stringBuilder.Append(' ');
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }
    
    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("ReservedName = ");
        builder.Append(ReservedName);
        return true;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        int baseHash = base.GetHashCode();
        string? reservedName = ReservedName;
        int reservedNameHash = reservedName != null ? reservedName.GetHashCode() : 0;
        // Combines the base hash with the reserved name hash; a null name contributes 0.
        return (baseHash * -1521134295 + reservedNameHash);
    }

    /// <inheritdoc />
    public virtual bool Equals(MutableUintaData<T>? other)
        => (ReferenceEquals(this, other) || (base.Equals(other) && string.Equals(ReservedName, other!.ReservedName)));
}
