/*
 * Code-behind for the sub-map parent selection screen; ViewModel and BindViewModel read and write
 * DataContext through Dispatcher.Invoke, and the explicit IView members forward to them.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The sub-map parent selection screen.
/// </summary>
[AutoView(typeof(NewSubMapParentSelectionViewModel))]
public partial class NewSubMapParentSelectionView : IView<NewSubMapParentSelectionViewModel>
{
    public NewSubMapParentSelectionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns null before a view model is bound, since casting a null DataContext does not throw.
    /// </summary>
    public NewSubMapParentSelectionViewModel ViewModel => Dispatcher.Invoke(() => (NewSubMapParentSelectionViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(NewSubMapParentSelectionViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((NewSubMapParentSelectionViewModel)viewModel);
}
