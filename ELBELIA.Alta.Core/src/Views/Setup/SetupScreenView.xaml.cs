/*
 * Code-behind for the setup screen; its view model is the DataContext, which is set and read only
 * via Dispatcher.Invoke.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Setup;

namespace ELBELIA.Alta.Views.Setup;

/// <summary>
/// The setup screen.
/// </summary>
[AutoView(typeof(SetupScreenViewModel))]
public partial class SetupScreenView : IView<SetupScreenViewModel>
{
    public SetupScreenView()
    {
        InitializeComponent();
    }

    public SetupScreenViewModel ViewModel => Dispatcher.Invoke(() => (SetupScreenViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(SetupScreenViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// The cast makes a mismatched view model fail here rather than later in the bindings.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((SetupScreenViewModel)viewModel);
}
