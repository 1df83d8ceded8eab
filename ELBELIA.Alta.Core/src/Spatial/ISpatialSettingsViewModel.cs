/*
 * Screen view model for spatial settings: a header, a read-only settings list, an OK command, a
 * screen change message factory, and a change event with asynchronous event args.
 */
using DorneBex.Mvvm;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace ELBELIA.Alta.Spatial
{
    public interface ISpatialSettingsViewModel : IScreenViewModel
    {
        string Header { get; }
        ICommand OkCommand { get; }
        IReadOnlyList<SpatialSetting> Settings { get; }
        IScreenChangeMessage CreateScreenMessage();
        event EventHandler<AsyncEventArgs> SettingsChanged;
    }
}
