using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.HarvestSetup;

/// <summary>
/// A view model that allows selection of a weight type type for harvest setup.
/// </summary>
public sealed partial class WeightTypeSelectorViewModel : ViewModelBase
{
    /// <summary>
    /// Gets or sets whether the collection mode is set to repetitive weight.
    /// </summary>
    [ObservableProperty]
    private bool _repetitiveWeight;
}
