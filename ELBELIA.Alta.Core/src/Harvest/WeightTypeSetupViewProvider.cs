using ELBELIA.Alta.ViewModels.HarvestSetup;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.Views.HarvestSetup;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.Harvest;

/// <summary>
/// Provides the views and view models
/// associated with Harvest Setup.
/// </summary>
public class WeightTypeSetupViewProvider : HarvestSetupViewProvider
{
    /// <summary>
    /// Store the instance of the view factory.
    /// </summary>
    private readonly IViewFactory _viewFactory;

    /// <summary>
    /// Store the instance of the view model locator.
    /// </summary>
    private readonly IViewModelLocator _viewModelLocator;

    /// <summary>
    /// Store the instance of the view model.
    /// </summary>
    private WeightTypeSelectorViewModel _viewModel;

    /// <inheritdoc />
    public WeightTypeSetupViewProvider(
        IViewFactory viewFactory, IViewModelLocator viewModelLocator)
        : base(viewFactory, viewModelLocator)
    {
        // The base class keeps its own private copies, so this class stores the same instances
        // again for use in its overrides.
        _viewFactory = viewFactory;
        _viewModelLocator = viewModelLocator;
    }

    /// <inheritdoc />
    public override string Caption => Properties.Resource.SelectWeightType_WeightTypeSetupViewProvider_Caption;

    /// <inheritdoc />
    public override bool IsValid => true;

    /// <summary>
    /// Gets a value indicating whether the weight type is repetitive.
    /// </summary>
    public bool RepetitiveWeight => _viewModel != null && _viewModel.RepetitiveWeight;

    /// <inheritdoc />
    protected override IViewModel CreateViewModel(IViewModelLocator viewModelLocator)
    {
        return _viewModel = _viewModelLocator.GetViewModel<WeightTypeSelectorViewModel>(
            MirusViewContext.HarvestSetup);
    }

    /// <inheritdoc />
    protected override IView CreateView(IViewFactory viewFactory)
    {
        return _viewFactory.CreateView<WeightTypeSelector>();
    }
}
