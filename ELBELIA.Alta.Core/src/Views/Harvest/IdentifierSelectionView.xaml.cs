/*
 * Code-behind of the XAML view for IdentifierSelectionViewModel; the typed members keep the view
 * model in DataContext on the UI thread, and the explicit IView members cast to and from them.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views.Harvest;

/// <summary>
/// The identifier selection screen.
/// </summary>
[AutoView(typeof(IdentifierSelectionViewModel))]
public partial class IdentifierSelectionView : IView<IdentifierSelectionViewModel>
{
    public IdentifierSelectionView()
    {
        InitializeComponent();
    }

    public IdentifierSelectionViewModel ViewModel => Dispatcher.Invoke(() => (IdentifierSelectionViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(IdentifierSelectionViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// A view model of any other type fails the cast with InvalidCastException.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((IdentifierSelectionViewModel)viewModel);
}
