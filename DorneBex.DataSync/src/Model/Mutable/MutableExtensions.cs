/*
 * Extension helpers that write a mutable object to an IDataStorage and then sync the mutable side
 * with the result. Each write builds an immutable snapshot with ToImmutableObject and awaits the
 * storage call. Then, for trait data that has an Original, it copies Original.UpdatedAt back.
 * Insert and Update also copy the snapshot's Id onto the mutable object, and Delete marks trait
 * data as Deleted. Reversed-argument overloads forward to the storage-first forms, and several
 * fall back to Original.Storage when no storage is given.
 */
using DorneBex.DataSync.Model.TraitData;

namespace DorneBex.DataSync.Model.Mutable;

public static class MutableExtensions
{
    public static string DescribeValues(this IMutableTraitData traitData)
    {
        // A null trait datum yields an empty string instead of throwing, and a null Trait passes a
        // null value type on to the describer.
        return traitData is not null ? TraitDataDescription.Describe(traitData.DisplayText, traitData.Trait?.ValueType!, traitData.Values) : string.Empty;
    }

    public static async Task<T> Insert<T>(this IDataStorage storage, MutableUintaObject<T> data) where T : UintaObject
    {
        var domainObject = data.ToImmutableObject();

        await storage.Insert(domainObject);

        if (data is IMutableTraitData mutableTraitData && mutableTraitData.Original != null)
        {
            mutableTraitData.UpdatedAt = mutableTraitData.Original.UpdatedAt;
        }

        data.Id = domainObject.Id;
        return domainObject;

    }

    public static Task<T> Insert<T>(this MutableUintaObject<T> data, IDataStorage storage) where T : UintaObject
    {
        return Insert(storage, data);
    }

    public static async Task<T> Update<T>(this IDataStorage storage, MutableUintaObject<T> data) where T : UintaObject
    {
        var domainObject = data.ToImmutableObject();

        await storage.Update(domainObject);

        if (data is IMutableTraitData mutableTraitData && mutableTraitData.Original != null)
        {
            mutableTraitData.UpdatedAt = mutableTraitData.Original.UpdatedAt;
        }

        data.Id = domainObject.Id;
        return domainObject;
    }

    public static Task<T> Update<T>(this MutableUintaObject<T> data, IDataStorage? storage = null) where T : UintaObject
    {
        // Without a storage argument Original must be set; the null-forgiving operator means a
        // missing Original throws NullReferenceException here.
        storage ??= data.Original!.Storage;

        return Update(storage, data);
    }

    public static MutableRecordData ToMutableData(this IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> data)
    {
        return new MutableRecordData(data ?? new Dictionary<RecordTypeTrait, TraitDataBase>());
    }

    public static async Task<TraitDataBase> Delete<T>(this T traitData, IDataStorage storage) where T : class, IMutableTraitData
    {
        var domainObject = traitData.ToImmutableObject();

        if (storage is null)
        {
            storage = traitData.Original!.Storage;
        }

        await storage.Delete(domainObject);

        if (traitData.Original != null)
        {
            traitData.UpdatedAt = traitData.Original.UpdatedAt;
            // Deleted is set only when an Original exists, so a wrapper built from scratch stays
            // unmarked after deletion.
            traitData.Deleted = true;
        }

        return domainObject;
    }

    /// <summary>
    /// Deletes this TraitData from storage.
    /// </summary>
    /// <param name="data">The TraitData to be deleted.</param>
    /// <param name="storage">The storage from which to delete the TraitData. If null, the storage of the original object is used.</param>
    public static async Task<T> Delete<T>(this MutableUintaObject<T> data, IDataStorage? storage = null) where T : UintaObject
    {
        var domainObject = data.ToImmutableObject();

        storage ??= data.Original!.Storage;

        await storage.Delete(domainObject);

        if (data is IMutableTraitData mutableTraitData && mutableTraitData.Original != null)
        {
            mutableTraitData.UpdatedAt = mutableTraitData.Original.UpdatedAt;
            mutableTraitData.Deleted = true;
        }

        return domainObject;
    }
}
