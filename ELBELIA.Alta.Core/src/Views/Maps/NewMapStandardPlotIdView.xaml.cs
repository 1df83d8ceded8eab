/*
 * Code-behind for the plot-id layout screen; the view model lives only in DataContext, which both
 * members below reach through the dispatcher so any thread may call them.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The plot-id layout screen.
/// </summary>
[AutoView(typeof(NewMapStandardPlotIdViewModel))]
public partial class NewMapStandardPlotIdView : IView<NewMapStandardPlotIdViewModel>
{
    public NewMapStandardPlotIdView()
    {
        InitializeComponent();
    }

    public NewMapStandardPlotIdViewModel ViewModel => Dispatcher.Invoke(() => (NewMapStandardPlotIdViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(NewMapStandardPlotIdViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// The non-generic path casts, so any other view model type throws an InvalidCastException
    /// before the DataContext changes.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((NewMapStandardPlotIdViewModel)viewModel);
}
