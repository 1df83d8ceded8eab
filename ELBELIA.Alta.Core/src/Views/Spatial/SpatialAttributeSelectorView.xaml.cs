/*
 * Code-behind for the spatial attribute selection screen, its view model carried in DataContext
 * and every access marshalled to the view's dispatcher, so background code can bind or read it.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views.Spatial;

/// <summary>
/// The spatial attribute selection screen.
/// </summary>
[AutoView(typeof(SpatialAttributeSelectorViewModel))]
public partial class SpatialAttributeSelectorView : IView<SpatialAttributeSelectorViewModel>
{
    public SpatialAttributeSelectorView()
    {
        InitializeComponent();
    }

    public SpatialAttributeSelectorViewModel ViewModel => Dispatcher.Invoke(() => (SpatialAttributeSelectorViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Blocks the calling thread until the dispatcher has set DataContext.
    /// </summary>
    public void BindViewModel(SpatialAttributeSelectorViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((SpatialAttributeSelectorViewModel)viewModel);
}
