using ELBELIA.Alta.Map;
using ELBELIA.Alta.ViewModels.HarvestSetup;
using ELBELIA.Alta.Views.HarvestSetup;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Harvest;

/// <summary>
/// Provides the views and view models
/// associated with Harvest Setup.
/// </summary>
public class TraitSelectionSetupViewProvider : HarvestSetupViewProvider
{
    /// <summary>
    /// The button to add a new trait.
    /// </summary>
    private readonly IconButtonViewModel _addButton;

    /// <summary>
    /// Store the backing field for the Buttons.
    /// </summary>
    private IReadOnlyList<IconButtonViewModel> _buttons;

    /// <summary>
    /// Initializes a new instance of the <see cref="TraitSelectionSetupViewProvider"/> class.
    /// </summary>
    /// <param name="viewFactory">The factory used to create views.</param>
    /// <param name="viewModelLocator">The locator used to get view models.</param>
    /// <param name="loggerFactory">The logger factory for a new logger.</param>
    public TraitSelectionSetupViewProvider(IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory)
        : base(viewFactory, viewModelLocator)
    {
        // The add button opens the trait editor, and it is hidden while the editor is showing.
        _addButton = new IconButtonViewModel(ShowAddNewTrait, loggerFactory)
        {
            Icon = DorneBex.Wpf.ButtonIcons.NewTrait,
        };
        _buttons = new List<IconButtonViewModel>() { _addButton };
    }

    /// <inheritdoc />
    public override IReadOnlyList<IconButtonViewModel> Buttons
    {
        get => _buttons;
        protected set => _buttons = value;
    }

    /// <inheritdoc />
    public override string Caption => Properties.Resource.SelectTraits_TraitSelectionSetupViewProvider_Caption;

    /// <inheritdoc />
    public override bool IsValid
    {
        get
        {
            if (ViewModel == null)
            {
                return false;
            }

            // While the editor is open, validity means the trait being edited can be saved, not
            // that traits are selected.
            if (ViewModel.ShowTraitEditor)
            {
                return ViewModel.TraitEditor.CanSave();
            }

            // Between 1 and 30 selected traits are required, so 0 or 31 or more selected traits
            // make the step invalid.
            return ViewModel?.TraitSelector.SelectedTraits != null &&
                ViewModel.TraitSelector.SelectedTraits.Count > 0 &&
                ViewModel.TraitSelector.SelectedTraits.Count <= 30;
        }
    }

    /// <summary>
    /// Gets the selected traits
    /// </summary>
    public IList<Trait> Traits
    {
        get
        {
            if (ViewModel == null)
            {
                // A fresh empty list is returned before the view model exists, so callers never
                // receive null from here.
                return new List<Trait>();
            }

            return ViewModel.TraitSelector.SelectedTraits;
        }
    }

    /// <summary>
    /// Gets the instance of the view model.
    /// </summary>
    public TraitHarvestSetupViewModel ViewModel { get; private set; }

    /// <inheritdoc />
    public override bool CanGoBack()
    {
        // Back is only intercepted while the editor is open, where it closes the editor instead of
        // leaving the step.
        return ViewModel != null && ViewModel.ShowTraitEditor;
    }

    /// <inheritdoc />
    public override async ValueTask OnMoveNext(HarvestSetupAction setupAction)
    {
        await base.OnMoveNext(setupAction);
        if (setupAction.Handled)
        {
            return;
        }

        // Next saves the edited trait and stays on this step, and the editor is closed whether or
        // not the save returned a trait.
        if (ViewModel.ShowTraitEditor && ViewModel.TraitEditor.CanSave())
        {
            var trait = await ViewModel.TraitEditor.SaveTrait();
            if (trait != null)
            {
                // The editor is reset only after a successful save.
                ViewModel.TraitEditor.Reset();
            }

            setupAction.Handled = true;
            HideTraitEditor();
        }
    }

    /// <inheritdoc />
    public override void OnMovePrevious(HarvestSetupAction args)
    {
        base.OnMovePrevious(args);
        if (args.Handled)
        {
            return;
        }

        // Previous closes an open editor and keeps the user on this step.
        if (ViewModel.ShowTraitEditor)
        {
            args.Handled = true;
            HideTraitEditor();
        }
    }

    /// <inheritdoc />
    protected override IViewModel CreateViewModel(IViewModelLocator viewModelLocator)
    {
        ViewModel = viewModelLocator.GetViewModel<TraitHarvestSetupViewModel>(MirusViewContext.HarvestSetup);
        ViewModel.PropertyChanged += WhenViewModelPropertyChanged;
        // The editor and the selector raise their own change events, so all three sources are
        // watched for validity.
        ViewModel.TraitEditor.PropertyChanged += WhenViewModelPropertyChanged;
        ViewModel.TraitSelector.PropertyChanged += WhenViewModelPropertyChanged;
        return ViewModel;
    }

    /// <inheritdoc />
    protected override IView CreateView(IViewFactory viewFactory)
    {
        return viewFactory.CreateView<TraitHarvestSetup>();
    }

    /// <summary>
    /// Hides the trait editor and shows the list of traits.
    /// </summary>
    private void HideTraitEditor()
    {
        ViewModel.ShowTraitEditor = false;
        _addButton.IsVisible = true;
    }

    /// <summary>
    /// Setups and displays the trait editor.
    /// </summary>
    private async Task ShowAddNewTrait()
    {
        // The button is hidden before the editor is set up, so it cannot be pressed a second time
        // during setup.
        _addButton.IsVisible = false;
        ViewModel.ShowTraitEditor = true;
        // The existing traits are passed to the editor setup for the new trait.
        await ViewModel.TraitEditor.Setup(ViewModels.TraitEditViewModel.EditType.New, null, ViewModel.TraitSelector.Traits);
    }

    /// <summary>
    /// Update the results.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments.</param>
    private void WhenViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Any property change may affect IsValid, so validity is re-raised on every change.
        RaiseValidityChanged();
    }
}
