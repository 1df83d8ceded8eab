/*
 * State of the spatial screen: a settable attribute list, the selected attribute and plot, and the
 * current spatial provider. Changing the selection and invalidating everything are asynchronous
 * methods, not property setters.
 */
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Spatial
{
    public interface ISpatialScreenViewModel : IViewModel
    {
        IList<SpatialAttributeViewModel>? Attributes { get; set; }
        SpatialAttributeViewModel? SelectedAttribute { get; }
        Task ChangeSelectedAttribute(SpatialAttributeViewModel attribute);
        PlotPosition? SelectedPlot { get; }
        Task SelectPlot(PlotPosition plotPosition);
        ISpatialProvider? SpatialProvider { get; }
        Task InvalidateAll();
    }
}
