using System;
using System.Windows;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ELBELIA.ServiceApp.Views;

namespace ELBELIA.ServiceApp;

/// <summary>
/// Navigates using the main window's view model.  Main difference between this and ViewNavigator is
/// that ViewNavigation is lazy to avoid potential cross-thread access to UI views during startup.
/// </summary>
[Injectable(InjectAs.Singleton)]
[Injectable<IViewNavigation>(InjectAs.ForwardSingleton)]
public sealed class ServiceAppViewNavigator: IViewNavigation
{
    /// <summary>
    /// Built once on first member access, not in the constructor, so the container can create this
    /// singleton before the main window exists or off the UI thread.
    /// </summary>
    private readonly Lazy<IViewNavigation> _lazyNavigation;

    public ServiceAppViewNavigator(IServiceProvider serviceProvider)
    {
        // Reads MainWindow through the dispatcher when called off the UI thread. If there is no
        // application or the main window is not a MainWindow, the access throws
        // InvalidOperationException. That outcome is not cached, so later calls try again.
        _lazyNavigation = new Lazy<IViewNavigation>(() => 
            (((Application.Current?.Dispatcher.CheckAccess() == false)
                    ? Application.Current?.Dispatcher.Invoke(() => Application.Current.MainWindow)
                    : Application.Current?.MainWindow) 
                as MainWindow)?.ViewModel
                ?? throw new InvalidOperationException("The main window is not available yet."),
            LazyThreadSafetyMode.PublicationOnly);
    }

    private IViewNavigation ViewNavigation => _lazyNavigation.Value;

    public ScreenChangeMessage CurrentScreen => ViewNavigation.CurrentScreen;
    public bool IsNavigatingHome => ViewNavigation.IsNavigatingHome;
    public ICommand NavigateBackCommand => ViewNavigation.NavigateBackCommand;
    public IReadOnlyList<ScreenChangeMessage> Stack => ViewNavigation.Stack;
    public bool CanNavigateBack() => ViewNavigation.CanNavigateBack();
    public Task HideView(ScreenRequest request) => ViewNavigation.HideView(request);
    public Task<bool> NavigateHome() => ViewNavigation.NavigateHome();
    public event EventHandler? ScreenChanged
    {
        // Subscribing resolves the window's view model, so the first subscriber fixes which
        // navigation instance is used from then on.
        add => ViewNavigation.ScreenChanged += value;
        remove => ViewNavigation.ScreenChanged -= value;
    }
    public Task ShowView(ScreenRequest request) => ViewNavigation.ShowView(request);
}
