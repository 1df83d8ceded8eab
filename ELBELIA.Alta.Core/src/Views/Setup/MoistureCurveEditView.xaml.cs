/*
 * Code-behind for the moisture curve edit screen, exposing and binding its view model through
 * DataContext on the dispatcher thread.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels;

namespace ELBELIA.Alta.Views.Setup;

/// <summary>
/// The moisture curve edit screen.
/// </summary>
[AutoView(typeof(MoistureCurveEditViewModel))]
public partial class MoistureCurveEditView : IView<MoistureCurveEditViewModel>
{
    public MoistureCurveEditView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null until BindViewModel runs; a DataContext set to another type, by XAML or otherwise,
    /// makes this getter throw.
    /// </summary>
    public MoistureCurveEditViewModel ViewModel => Dispatcher.Invoke(() => (MoistureCurveEditViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(MoistureCurveEditViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((MoistureCurveEditViewModel)viewModel);
}
