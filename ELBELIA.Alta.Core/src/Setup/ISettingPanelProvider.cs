/*
 * Supplies a setting panel: display name, image path, info and settings providers, and a mutable
 * list of panel items. SettingsChanged passes asynchronous event args to its handlers.
 */
using ELBELIA.Devices.DeviceProperties;
using System;
using System.Collections.Generic;

namespace ELBELIA.Alta.Setup
{
    public interface ISettingPanelProvider : IDisposable
    {
        string DisplayName { get; }
        string ImagePath { get; }
        IInfoProvider InfoProvider { get; }
        IList<ISettingPanelItem> PanelItems { get; }
        ISettingsProvider SettingsProvider { get; }

        event EventHandler<AsyncEventArgs>? SettingsChanged;
    }
}
