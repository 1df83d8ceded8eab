/*
 * Code-behind of the XAML view for TraitSelectionViewModel, holding the view model as DataContext
 * and touching it only inside Dispatcher.Invoke, since the element belongs to the UI thread.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views.Harvest;

/// <summary>
/// The trait selection screen.
/// </summary>
[AutoView(typeof(TraitSelectionViewModel))]
public partial class TraitSelectionView : IView<TraitSelectionViewModel>
{
    public TraitSelectionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Gives null when nothing is bound yet, since a null DataContext casts to null.
    /// </summary>
    public TraitSelectionViewModel ViewModel => Dispatcher.Invoke(() => (TraitSelectionViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(TraitSelectionViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((TraitSelectionViewModel)viewModel);
}
