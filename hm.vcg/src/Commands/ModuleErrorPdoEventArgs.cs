/*
 * Carries the one error code passed to ModuleErrorPdoCommand's ErrorSet and ErrorCleared events.
 */
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

public class ModuleErrorPdoEventArgs : EventArgs
{
    public ModuleErrorPdoEventArgs(VcgModuleErrors error)
    {
        Error = error;
    }

    public VcgModuleErrors Error { get; }
}
