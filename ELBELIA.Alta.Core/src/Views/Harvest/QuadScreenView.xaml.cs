/*
 * Code-behind of the XAML view for QuadScreenViewModel: BindViewModel sets the view model as
 * DataContext and ViewModel reads it back, both marshalled to the UI thread by the dispatcher.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views.Harvest;

/// <summary>
/// The quad screen.
/// </summary>
[AutoView(typeof(QuadScreenViewModel))]
public partial class QuadScreenView : IView<QuadScreenViewModel>
{
    public QuadScreenView()
    {
        InitializeComponent();
    }

    public QuadScreenViewModel ViewModel => Dispatcher.Invoke(() => (QuadScreenViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(QuadScreenViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// Casts the untyped view model; any other type throws InvalidCastException.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((QuadScreenViewModel)viewModel);
}
