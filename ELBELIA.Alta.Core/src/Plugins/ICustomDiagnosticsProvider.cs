/*
 * Extends IDiagnosticsProvider with a display name, custom category views, diagnostic buttons and
 * string-keyed group views. It also looks up an icon for a diagnostic category, which may be null.
 */
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using System.Collections.Generic;

namespace ELBELIA.Alta.Plugins;

public interface ICustomDiagnosticsProvider : IDiagnosticsProvider
{
    IReadOnlyList<IDiagnosticViewProvider> GetCustomCategoryViews();

    IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> GetCustomGroupViews();

    IReadOnlyList<IconButtonViewModel> GetDiagnosticsButtons();

    string DisplayName { get; }

    ButtonIcons? GetDiagnosticIcon(CategorizedPropertyContainer<IDeviceDiagnostic> category);
}
