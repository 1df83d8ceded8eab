/*
 * Stored objects with active and disposed flags; the internal generic form also returns an
 * editable T.
 */
namespace DorneBex.DataSync.Model;

public interface IUintaObject : IUintaData
{
    bool IsActive { get; }
    bool IsDisposed { get; }
}

internal interface IUintaObject<out T> : IUintaObject, IUintaData
    where T : Mutable.IMutableUintaObject
{
    T ToEditableObject();
}
