/*
 * Code-behind for the sub-map bounds screen, whose view model is stored nowhere but in
 * DataContext.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The sub-map bounds screen.
/// </summary>
[AutoView(typeof(NewMapSubmapViewModel))]
public partial class NewMapSubmapView : IView<NewMapSubmapViewModel>
{
    public NewMapSubmapView()
    {
        InitializeComponent();
    }

    public NewMapSubmapViewModel ViewModel => Dispatcher.Invoke(() => (NewMapSubmapViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    /// <summary>
    /// Invoke is synchronous, so the DataContext already holds the new view model when this call
    /// returns to a background caller.
    /// </summary>
    public void BindViewModel(NewMapSubmapViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((NewMapSubmapViewModel)viewModel);
}
