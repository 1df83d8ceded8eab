using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.ViewModels.HarvestSetup;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.Harvest;

/// <summary>
/// Provides the views and view models
/// associated with Harvest Setup.
/// </summary>
public class CollectionModeSetupViewProvider : HarvestSetupViewProvider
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
    private ELBELIA.Alta.ViewModels.HarvestSetup.CollectionModeSelectorViewModel _viewModel;

    /// <inheritdoc />
    public CollectionModeSetupViewProvider(
        IViewFactory viewFactory, IViewModelLocator viewModelLocator)
        : base(viewFactory, viewModelLocator)
    {
        // The base class keeps its own private copies, so this class stores the same instances
        // again for use in its overrides.
        _viewFactory = viewFactory;
        _viewModelLocator = viewModelLocator;
    }

    /// <inheritdoc />
    public override string Caption => Properties.Resource.SelectCollectionMode_CollectionModeSetupViewProvider_Caption;

    /// <summary>
    /// Gets the actual value of if the collection mode is plot.
    /// </summary>
    public Devices.CollectionMode CollectionMode
    {
        get
        {
            // Before the view model is created there is no selection yet, so plot mode is reported
            // as the default.
            if (_viewModel == null)
            {
                // A provider whose view has not been built yet reports plot mode.
                return Devices.CollectionMode.Plot;
            }

            if (_viewModel.IsPlotMode)
            {
                return Devices.CollectionMode.Plot;
            }

            // Any selection that is not plot mode maps to strip mode.
            return Devices.CollectionMode.Strip;
        }
    }

    /// <inheritdoc />
    public override bool IsValid => true;

    /// <inheritdoc />
    protected override IViewModel CreateViewModel(IViewModelLocator viewModelLocator)
    {
        // The view model is kept so that CollectionMode can read the user's choice after the view
        // is built.
        return _viewModel = _viewModelLocator.GetViewModel<ELBELIA.Alta.ViewModels.HarvestSetup.CollectionModeSelectorViewModel>(
            MirusViewContext.HarvestSetup);
    }

    /// <inheritdoc />
    protected override IView CreateView(IViewFactory viewFactory)
    {
        return _viewFactory.CreateView<Views.HarvestSetup.CollectionModeSelector>();
    }
}
