/*
 * Gives access to the plugin registry and plugin load notifications. It also carries device events
 * for disable, enable, halt, resume, errors and warnings.
 */
using ELBELIA.Devices;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace ELBELIA.Alta.Plugins;

public interface IDevicePluginProviderFacade : IPluginLoadNotifier
{
    IPluginRegistry Registry { get; }

    event EventHandler<DisabledEventArgs>? DeviceDisabled;

    event EventHandler<EnabledEventArgs>? DeviceEnabled;

    event EventHandler<HaltedEventArgs>? DeviceHalted;

    event EventHandler? DeviceResumed;

    event EventHandler<ErrorEventArgs>? ErrorOccurred;

    event EventHandler<WarningEventArgs>? WarningOccurred;
}

/// <summary>
/// The generic form limits itself to one device type T and adds that type's enabled interfaces and
/// plugins.
/// </summary>
public interface IDevicePluginProviderFacade<T> : IDevicePluginProviderFacade, IPluginRegistryPluginFacade<T> where T : class, IDevice
{
    IList<T> EnabledInterfaces { get; }

    IList<IPlugin<T>> EnabledPlugins { get; }
}
