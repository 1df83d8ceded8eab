/*
 * Code-behind of the XAML view for NewMapCreateViewModel, holding the view model in DataContext;
 * Dispatcher.Invoke makes each get and set run on the UI thread and wait for it.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.Views.Maps;

/// <summary>
/// The new-map details screen.
/// </summary>
[AutoView(typeof(NewMapCreateViewModel))]
public partial class NewMapCreateView : IView<NewMapCreateViewModel>
{
    public NewMapCreateView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null until a view model is bound.
    /// </summary>
    public NewMapCreateViewModel ViewModel => Dispatcher.Invoke(() => (NewMapCreateViewModel)DataContext);

    IViewModel IView.ViewModel => ViewModel;

    public void BindViewModel(NewMapCreateViewModel viewModel) => Dispatcher.Invoke(() => DataContext = viewModel);

    void IView.BindViewModel(IViewModel viewModel) => BindViewModel((NewMapCreateViewModel)viewModel);
}
