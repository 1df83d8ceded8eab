using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.ViewModels.Setup;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.ComponentModel;

namespace ELBELIA.Alta.Harvest;

/// <summary>
/// Provides the views and view models
/// associated with Harvest Setup.
/// </summary>
public class MoistureCurveSetupViewProvider : HarvestSetupViewProvider
{
    /// <summary>
    /// Stores whether the moisture curve is left handed.
    /// </summary>
    private readonly bool _isLeft;

    /// <summary>
    /// Stores the <see cref="Devices.IMoistureCurveConfigurable"/> object to be configured.
    /// </summary>
    private readonly Devices.IMoistureCurveConfigurable _moistureCurveConfigurable;

    /// <summary>
    /// The title of the curve.
    /// </summary>
    private readonly string _title;

    /// <summary>
    /// Store the instance of the view factory.
    /// </summary>
    private readonly IViewFactory _viewFactory;

    /// <summary>
    /// Store the instance of the view model locator.
    /// </summary>
    private readonly IViewModelLocator _viewModelLocator;

    /// <summary>
    /// Stores the instance of the view model.
    /// </summary>
    private MoistureCurveListViewModel _viewModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="MoistureCurveSetupViewProvider"/> class.
    /// </summary>
    /// <param name="moistureCurveConfigurable">The target moisture curve to be configured. This object is shared with the harvest setup view model.</param>
    /// <param name="isLeft">Whether the left side of the harvester is being configured.</param>
    /// <param name="title">The title of the moisture curve.</param>
    /// <param name="viewFactory">The view factory.</param>
    /// <param name="viewModelLocator">The view model locator.</param>
    public MoistureCurveSetupViewProvider(Devices.IMoistureCurveConfigurable moistureCurveConfigurable, bool isLeft, string title, IViewFactory viewFactory, IViewModelLocator viewModelLocator)
        : base(viewFactory, viewModelLocator)
    {
        _moistureCurveConfigurable = moistureCurveConfigurable;
        _isLeft = isLeft;
        _title = title;
        _viewFactory = viewFactory;
        _viewModelLocator = viewModelLocator;
    }

    /// <inheritdoc />
    public override string Caption
    {
        get
        {
            // An explicit title takes precedence over the formatted default caption.
            if (!string.IsNullOrEmpty(_title))
            {
                return _title;
            }

            var format = Properties.Resource.SelectMoistureCurveCaptionFormat;
            // The left side fills the format with an empty string and the right side inserts the
            // "right" text, so only the right curve is labelled with its side.
            return string.Format(format, _isLeft ? string.Empty : Properties.Resource.Right_Space);
        }
    }

    /// <inheritdoc />
    public override bool IsValid => !string.IsNullOrEmpty(MoistureCurveName);

    /// <summary>
    /// Gets the name of the moisture curve.
    /// </summary>
    public string MoistureCurveName =>
        _viewModel?.SelectedItem != null ?
        _viewModel.SelectedItem.Name : string.Empty;

    /// <inheritdoc />
    protected override IViewModel CreateViewModel(IViewModelLocator viewModelLocator)
    {
        _viewModel = _viewModelLocator.GetViewModel<MoistureCurveListViewModel>(MirusViewContext.HarvestSetup);
        // The view model receives the shared configurable object before the handler is attached,
        // so any changes made during OnCreate raise no validity event.
        _viewModel.OnCreate(_moistureCurveConfigurable);
        _viewModel.PropertyChanged += WhenViewModelPropertyChanges;
        return _viewModel;
    }

    /// <inheritdoc />
    protected override IView CreateView(IViewFactory viewFactory)
    {
        return _viewFactory.CreateView<Views.HarvestSetup.MoistureCurveSelector>();
    }

    /// <summary>
    /// Handles the property changes for valid state checking.
    /// </summary>
    /// <param name="sender">The instance of the view model.</param>
    /// <param name="e">The property which has changed.</param>
    private void WhenViewModelPropertyChanges(object sender, PropertyChangedEventArgs e)
    {
        // Only a change of selection can change IsValid, so other property changes are ignored.
        if (e.PropertyName == nameof(MoistureCurveListViewModel.SelectedItem))
        {
            RaiseValidityChanged();
        }
    }
}
