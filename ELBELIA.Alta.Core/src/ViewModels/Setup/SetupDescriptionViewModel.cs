/*
 * Bindable state for a setup description pane: a title, description text, extra content and
 * whether it can scroll.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Setup;

public sealed partial class SetupDescriptionViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _canScroll;

    [ObservableProperty]
    private object _content;

    [ObservableProperty]
    private string _description;

    [ObservableProperty]
    private string _title;
}
