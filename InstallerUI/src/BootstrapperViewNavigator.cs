/*
 * Implements IViewNavigation by forwarding every member to another IViewNavigation taken from the
 * static ViewModelLocator.Get. The constructor does no work, so the lookup waits until a member is
 * first used. After that, the same resolved instance serves all calls. Adding or removing a
 * ScreenChanged handler also triggers the lookup.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace InstallerUI;

[Injectable(InjectAs.Singleton)]
[Injectable<IViewNavigation>(InjectAs.ForwardSingleton)]
public sealed class BootstrapperViewNavigator :
    IViewNavigation
{
    #region Construction
    [Inject]
    public BootstrapperViewNavigator()
    {
    }
    /// <summary>
    /// Lazy in its default thread-safety mode runs the lookup once, even when two threads reach it
    /// at the same time.
    /// </summary>
    private readonly Lazy<IViewNavigation> _lazyNavigation = new(() => ViewModelLocator.Get<IViewNavigation>());
    private IViewNavigation ViewNavigation => _lazyNavigation.Value;
    #endregion

    #region IViewNavigation
    public ScreenChangeMessage? CurrentScreen => ViewNavigation.CurrentScreen;

    public bool IsNavigatingHome => ViewNavigation.IsNavigatingHome;

    public ICommand NavigateBackCommand => ViewNavigation.NavigateBackCommand;

    public IReadOnlyList<ScreenChangeMessage> Stack => ViewNavigation.Stack;

    public bool CanNavigateBack() => ViewNavigation.CanNavigateBack();

    public Task HideView(ScreenRequest request) => ViewNavigation.HideView(request);

    public Task<bool> NavigateHome() => ViewNavigation.NavigateHome();

    public event EventHandler? ScreenChanged
    {
        add => ViewNavigation.ScreenChanged += value;
        remove => ViewNavigation.ScreenChanged -= value;
    }

    public Task ShowView(ScreenRequest request) => ViewNavigation.ShowView(request);
    #endregion
}
