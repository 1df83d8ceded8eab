/*
 * Code-behind of the XAML view for MapTraitEditorViewModel, keeping its view model as DataContext
 * and marshalling every access to the UI thread with a blocking Dispatcher.Invoke.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The map trait editor screen.
/// </summary>
[AutoView(typeof(MapTraitEditorViewModel))]
public partial class MapTraitEditorView : IView<MapTraitEditorViewModel>
{
    public MapTraitEditorView()
    {
        InitializeComponent();
    }

    public MapTraitEditorViewModel ViewModel => Dispatcher.Invoke(() => (MapTraitEditorViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(MapTraitEditorViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// The cast throws InvalidCastException for a view model of another type.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((MapTraitEditorViewModel)viewModel);
}
