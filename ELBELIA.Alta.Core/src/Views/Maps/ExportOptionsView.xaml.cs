/*
 * Code-behind of the XAML view for ExportOptionsViewModel, which keeps the view model as
 * DataContext and goes through Dispatcher.Invoke for every read and write, so callers may be on
 * any thread.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The export options screen.
/// </summary>
[AutoView(typeof(ExportOptionsViewModel))]
public partial class ExportOptionsView : IView<ExportOptionsViewModel>
{
    public ExportOptionsView()
    {
        InitializeComponent();
    }

    public ExportOptionsViewModel ViewModel => Dispatcher.Invoke(() => (ExportOptionsViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(ExportOptionsViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    /// <summary>
    /// Other view model types throw InvalidCastException here.
    /// </summary>
    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((ExportOptionsViewModel)viewModel);
}
