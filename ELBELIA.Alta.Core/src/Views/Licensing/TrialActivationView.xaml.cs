/*
 * Code-behind of the XAML view for TrialActivationViewModel; the typed ViewModel and BindViewModel
 * keep the view model in DataContext via the dispatcher, and the IView members forward to them.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Licensing;

namespace ELBELIA.Alta.Views.Licensing;

/// <summary>
/// The trial activation screen.
/// </summary>
[AutoView(typeof(TrialActivationViewModel))]
public partial class TrialActivationView : IView<TrialActivationViewModel>
{
    public TrialActivationView()
    {
        InitializeComponent();
    }

    public TrialActivationViewModel ViewModel => Dispatcher.Invoke(() => (TrialActivationViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(TrialActivationViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// Throws InvalidCastException if given any other view model type.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((TrialActivationViewModel)viewModel);
}
