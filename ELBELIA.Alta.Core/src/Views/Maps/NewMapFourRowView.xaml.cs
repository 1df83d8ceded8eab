/*
 * Code-behind of the XAML view for NewMapFourRowViewModel: BindViewModel stores the view model as
 * DataContext, ViewModel casts it back, and the IView members forward to both, all on the UI
 * thread.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The four-row layout screen.
/// </summary>
[AutoView(typeof(NewMapFourRowViewModel))]
public partial class NewMapFourRowView : IView<NewMapFourRowViewModel>
{
    public NewMapFourRowView()
    {
        InitializeComponent();
    }

    public NewMapFourRowViewModel ViewModel => Dispatcher.Invoke(() => (NewMapFourRowViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(NewMapFourRowViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// Throws InvalidCastException for any other view model type.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((NewMapFourRowViewModel)viewModel);
}
