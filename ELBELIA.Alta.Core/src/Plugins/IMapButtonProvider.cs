using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Supplies plugin buttons for the map view.
/// </summary>
public interface IMapButtonProvider
{
    /// <summary>
    /// Gets a map buttons.
    /// </summary>
    /// <param name="context">The currently selected map.</param>
    /// <returns>The buttons to put on the map view.</returns>
    Task<IReadOnlyList<IconButtonViewModel>> GetButtons(MapProjectContext context);
}
