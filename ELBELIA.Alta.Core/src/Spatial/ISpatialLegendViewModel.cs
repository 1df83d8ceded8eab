/*
 * Screen view model for a map legend: read-only legend elements, the map project context and a
 * close command. CreateLegend builds the legend, and CreateScreenMessage produces a screen change
 * message.
 */
using DorneBex.Mvvm;
using ELBELIA.Alta.Storage.Map;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ELBELIA.Alta.Spatial
{
    public interface ISpatialLegendViewModel : IScreenViewModel
    {
        ICommand CloseCommand { get; }
        ReadOnlyCollection<LegendElement> LegendElements { get; }
        MapProjectContext MapContext { get; }
        void CreateLegend();
        IScreenChangeMessage CreateScreenMessage();
    }
}
