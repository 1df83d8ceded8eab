/*
 * Drives the installer window's screen navigation and back button. AttachViewPresenter builds a
 * ViewHost and ViewNavigationHandler for the given presenter and subscribes to screen changes and
 * changes in the host's back-command state. Both events refresh NavigateBackCommand. NavigateBack
 * and CanNavigateBack dereference _viewHost, so a presenter must be attached before they run. Load
 * starts the installation flow through the installation navigator.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using InstallerUI.Messaging;

using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

using Microsoft.Extensions.Logging;

using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI.ViewModels;

/// <summary>
/// View model for the window hosting <see cref="SetupHost" />.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class MainWindowViewModel : ViewModelBase, IViewPresenterAttachable
{
    private readonly IInstallationNavigator _installationNavigator;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;

    [ObservableProperty]
    private string _versionNumber;

    private ViewHost _viewHost;
    private ViewNavigationHandler _viewNavigationHandler;

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindowViewModel" /> class.
    /// </summary>
    /// <param name="viewFactory">An instance of <see cref="IViewFactory" />.</param>
    /// <param name="viewModelLocator">An instance of <see cref="IViewModelLocator" />.</param>
    /// <param name="installationNavigator">An instance of <see cref="IInstallationNavigator" />.</param>
    /// <param name="loggerFactory">An instance of <see cref="ILoggerFactory" />.</param>
    public MainWindowViewModel(IViewFactory viewFactory, IViewModelLocator viewModelLocator, IInstallationNavigator installationNavigator, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(viewFactory);
        ArgumentNullException.ThrowIfNull(viewModelLocator);
        ArgumentNullException.ThrowIfNull(installationNavigator);

        _viewFactory = viewFactory;
        _viewModelLocator = viewModelLocator;
        _installationNavigator = installationNavigator;
        _loggerFactory = loggerFactory;

        // Shown version is this assembly's informational version.
        VersionNumber = typeof(MainWindowViewModel).Assembly.GetInformationalVersion();
    }

    /// <inheritdoc />
    public void AttachViewPresenter(IViewPresenter viewPresenter)
    {
        // Any previous host and handler are disposed before replacement. A null presenter disposes
        // them and returns without building new ones.
        _viewHost?.TryDispose();
        _viewNavigationHandler?.TryDispose();

        if (viewPresenter is null)
        {
            return;
        }

        _viewHost = new ViewHost(
            _viewFactory,
            viewPresenter,
            _viewModelLocator,
            _loggerFactory.CreateLogger<ViewHost>(),
            true);

        // These subscriptions keep the back button's enabled state in step with the host's screen
        // stack.
        _viewHost.ScreenChanged += WhenScreenChanges;
        _viewHost.NavigateBackCommand.CanExecuteChanged += WhenNavigateBackCanExecuteChanged;

        _viewNavigationHandler = new ViewNavigationHandler(_viewHost, _viewModelLocator, _loggerFactory);
    }

    [RelayCommand(CanExecute = nameof(CanNavigateBack))]
    [SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling", Justification = "Windows APIs.")]
    private async Task NavigateBack()
    {
        // Logs the current screen's view model type name, or null when it has none.
        Logger.LogInformation("Navigating back from {Screen}", _viewHost.CurrentScreen.GetViewModelType()?.Name);
        await _viewHost.NavigateBackCommand.ExecuteAsync();

        // Refreshes the command only when going back is no longer possible. For example, going
        // from two screens to one with a root view model that refuses back leaves the button
        // disabled.
        if (!CanNavigateBack())
        {
            InvalidateCommands();
        }
    }

    [SuppressMessage("Major Code Smell", "S2291:Unchecked indexing of collections should be avoided", Justification = "CanExecute must be done before Execute.")]
    public bool CanNavigateBack()
    {
        // With one screen or none, the decision falls to the current screen's view model. With
        // three screens, it falls to the host's back command.
        if (_viewHost.ViewStackCount <= 1)
        {
            if (_viewHost.CurrentScreen?.GetViewModel() is IScreenViewModel vm && vm.CanNavigateBack())
            {
                return true;
            }

            return false;
        }

        return _viewHost.NavigateBackCommand.CanExecute(null);
    }

    /// <summary>
    /// Begins the installation process.
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation.
    /// </returns>
    public Task Load()
    {
        return _installationNavigator.Start();
    }

    private void InvalidateCommands()
    {
        NavigateBackCommand.InvalidateCanExecute();
    }

    private void WhenNavigateBackCanExecuteChanged(object sender, EventArgs e)
    {
        InvalidateCommands();
    }

    private void WhenScreenChanges(object sender, EventArgs e)
    {
        // A new screen can change whether back is allowed, so the command is re-queried.
        InvalidateCommands();
    }
}
