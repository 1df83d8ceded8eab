/*
 * Code-behind for the note taking settings screen, binding its view model by setting DataContext
 * on the view's dispatcher thread.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.NoteTaking;

namespace ELBELIA.Alta.Views.NoteTaking;

/// <summary>
/// The note taking settings screen.
/// </summary>
[AutoView(typeof(NoteTakingSettingsViewModel))]
public partial class NoteTakingSettingsView : IView<NoteTakingSettingsViewModel>
{
    public NoteTakingSettingsView()
    {
        InitializeComponent();
    }

    public NoteTakingSettingsViewModel ViewModel => Dispatcher.Invoke(() => (NoteTakingSettingsViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(NoteTakingSettingsViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// Callers going through IView must pass a NoteTakingSettingsViewModel; any other type throws
    /// InvalidCastException.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((NoteTakingSettingsViewModel)viewModel);
}
