/*
 * Stores commands by integer key and lets callers look them up by key or by type, register and
 * unregister them, and enumerate the registered set.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace ELBELIA.Devices.VCG.Commands;

public interface IVCGCommandRegistry : IEnumerable<IVCGCommand>
{
    public IVCGCommand this[int key] { get; }
    public T Get<T>() where T : IVCGCommand;

    public T Get<T>(int key) where T : IVCGCommand;

    public bool IsRegistered(IVCGCommand command);
    /// <summary>
    /// Returns a T, so registration can be written inside an assignment.
    /// </summary>
    public T RegisterCommand<T>(T command) where T : IVCGCommand;

    public void UnregisterCommand(IVCGCommand command);
}
