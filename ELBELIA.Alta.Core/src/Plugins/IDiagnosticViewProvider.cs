/*
 * One disposable diagnostic view with a display name, icon, sort order and settable advanced flag.
 */
using DorneBex.Wpf;
using DorneBex.Mvvm;
using System;
using System.ComponentModel;
using System.Drawing;

namespace ELBELIA.Alta.Plugins;

public interface IDiagnosticViewProvider : IDisposable
{
    string DisplayName { get; }

    ButtonIcons Icon { get; }

    bool IsAdvancedEnabled { get; set; }

    int SortOrder { get; }

    IView View { get; }
}
