/*
 * Device enable failure that carries the modules which failed to communicate as an immutable list.
 */
using System.Collections.Immutable;

namespace ELBELIA.Devices;

public class ModuleCommunicationFailedException : DeviceEnableException
{
    public ModuleCommunicationFailedException(string message, params IDeviceModule[] failedModules) : base(message)
    {
        // An explicit null array leaves FailedModules null, whereas no arguments gives an empty
        // list.
        if (failedModules != null)
        {
            FailedModules = failedModules.ToImmutableList();
        }
    }

    public ImmutableList<IDeviceModule> FailedButNotRequired { get; set; }

    public ImmutableList<IDeviceModule> FailedModules { get; }
}
