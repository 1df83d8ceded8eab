/*
 * Code-behind that ties the new-map kind screen's XAML to its view model, keeping every read and
 * write of the DataContext on the view's dispatcher thread.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The new-map kind screen.
/// </summary>
[AutoView(typeof(NewMapSelectionViewModel))]
public partial class NewMapSelectionView : IView<NewMapSelectionViewModel>
{
    public NewMapSelectionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null while nothing is bound; a DataContext of another type makes the cast throw.
    /// </summary>
    public NewMapSelectionViewModel ViewModel => Dispatcher.Invoke(() => (NewMapSelectionViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(NewMapSelectionViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((NewMapSelectionViewModel)viewModel);
}
