/*
 * Code-behind of the XAML view for NewMapRangeRowViewModel, keeping its view model as DataContext
 * and reading or setting it only through Dispatcher.Invoke on the UI thread.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The range/row layout screen.
/// </summary>
[AutoView(typeof(NewMapRangeRowViewModel))]
public partial class NewMapRangeRowView : IView<NewMapRangeRowViewModel>
{
    public NewMapRangeRowView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A null DataContext casts to null, so this is null before binding.
    /// </summary>
    public NewMapRangeRowViewModel ViewModel => Dispatcher.Invoke(() => (NewMapRangeRowViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(NewMapRangeRowViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((NewMapRangeRowViewModel)viewModel);
}
