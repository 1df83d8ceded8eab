/*
 * Describes a service a plugin contributes: its interface object, that object's declared type, and
 * the owning plugin, which may be null.
 */
using System;

namespace ELBELIA.Alta.Plugins
{
    public interface IPluginService
    {
        IPlugin? Plugin { get; }

        object ServiceInterface { get; }

        Type ServiceInterfaceType { get; }
    }
}
