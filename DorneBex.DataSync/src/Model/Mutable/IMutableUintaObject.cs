/*
 * Editable form of a UintaObject with a settable Id, change checking against Original, and
 * conversion back to an immutable object.
 */
namespace DorneBex.DataSync.Model.Mutable;

public interface IMutableUintaObject : IUintaData
{
    new string Id { get; set; }
    bool GetHasChanges();
    UintaObject ToImmutableObject();
    UintaObject Original { get; }
}

public interface IMutableUintaObject<out T> : IMutableUintaObject, IUintaData
    where T : UintaObject
{
    new T ToImmutableObject();
}
