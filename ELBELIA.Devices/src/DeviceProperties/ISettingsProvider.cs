/*
 * Exposes a device's settings grouped by category, an optional description source, and
 * asynchronous refresh and save of the settings, with a SettingsSaved event carrying async event
 * arguments.
 */
using DorneBex.Core.Units;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Devices.DeviceProperties;

public interface ISettingsProvider
{
    IDescriptionProvider? DescriptionProvider { get; }

    IReadOnlyList<CategorizedPropertyContainer<IDeviceSetting>> Settings { get; }

    Task RefreshSettings();

    Task SaveSettings();

    event EventHandler<AsyncEventArgs>? SettingsSaved;
}
