/*
 * Hosts the plugin manager's screen navigation and keeps its title and commands current. Once a
 * presenter is attached, it builds a ViewHost and a navigation handler, and forwards every
 * IViewNavigation member to that host. Load reads the command-line arguments and shows the home
 * plugin list, then acts on the startup action; install and repair open the named package and show
 * an install screen over the home screen. The title bar text is shared through TitleBarMessage,
 * which either reads it or sets it. AttachViewPresenter must run with a presenter before Load or
 * any navigation, because those members use the host through the null-forgiving operator.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows.Input;
using ELBELIA.Alta;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Services;
using ELBELIA.Alta.ViewModels;
using Arguments = ELBELIA.PluginManager.Arguments;

namespace ELBELIA.PluginManager.ViewModels;

/// <summary>
/// View model for the main window.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class MainWindowViewModel : ViewModelBase, IViewPresenterAttachable, IViewNavigation
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;
    private readonly MirusPaths _mirusPaths;

    /// <summary>
    /// Created on the first ShowHomeScreen call and reused afterwards, so later calls compare
    /// against and re-show this same message.
    /// </summary>
    private PluginListMessage? _homeScreenMessage;
    /// <summary>
    /// Reset at the start of NavigateBack and read after the NavigatingBackMessage has been sent;
    /// when true, the back navigation is abandoned.
    /// </summary>
    private bool _stopNavigatingBack;
    private string? _titleBarText;
    [ObservableProperty]
    private string? _versionNumber;
    /// <summary>
    /// Null until AttachViewPresenter receives a non-null presenter.
    /// </summary>
    private ViewHost? _viewHost;
    private ViewNavigationHandler? _viewNavigationHandler;

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindowViewModel" /> class.
    /// </summary>
    public MainWindowViewModel(IViewFactory viewFactory, IViewModelLocator viewModelLocator,
        MirusPaths mirusPaths, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        _mirusPaths = mirusPaths ?? throw new ArgumentNullException(nameof(mirusPaths));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        // Null when reading the assembly version throws.
        VersionNumber = GetVersion();

        // Each TitleBarMessage sent on the default messenger reaches HandleTitleBarMessage, which
        // either answers it with the current title or applies its title.
        WeakReferenceMessenger.Default.RegisterSafe<TitleBarMessage>(this, HandleTitleBarMessage);
    }

    /// <summary>
    /// Gets the Mirus Paths service to use.
    /// </summary>
    public MirusPaths CurrentPaths => _mirusPaths;

    /// <summary>
    /// Gets the logger factory to use when creating a plugin.
    /// </summary>
    public ILoggerFactory PluginLoggerFactory => _loggerFactory;

    /// <summary>
    /// Gets or sets the text in the title bar.
    /// </summary>
    public string? TitleBarText
    {
        get => _titleBarText;
        protected set
        {
            // The changing notification is raised before the field is replaced and the changed
            // notification after it. A null, empty or whitespace value is swapped for the default
            // title resource, so setting "  " yields that resource text. Before any set, the
            // getter returns null.
            OnPropertyChanging();

            _titleBarText = value;
            if (string.IsNullOrWhiteSpace(_titleBarText))
            {
                _titleBarText = Core.Properties.Resources.MirusPluginManagerTitle;
            }

            OnPropertyChanged();
        }
    }

    #region IViewNavigation implementation

    /// <inheritdoc />
    ICommand IViewNavigation.NavigateBackCommand => NavigateBackCommand;

    /// <inheritdoc />
    Task IViewNavigation.HideView(ScreenRequest request) => _viewHost!.HideView(request);

    /// <inheritdoc />
    Task<bool> IViewNavigation.NavigateHome() => _viewHost!.NavigateHome();

    /// <inheritdoc />
    Task IViewNavigation.ShowView(ScreenRequest request) => _viewHost!.ShowView(request);

    /// <inheritdoc />
    ScreenChangeMessage? IViewNavigation.CurrentScreen => _viewHost!.CurrentScreen;

    /// <inheritdoc />
    bool IViewNavigation.IsNavigatingHome => _viewHost!.IsNavigatingHome;

    /// <inheritdoc />
    IReadOnlyList<ScreenChangeMessage> IViewNavigation.Stack => _viewHost!.Stack;

    /// <inheritdoc />
    event EventHandler IViewNavigation.ScreenChanged
    {
        add => _viewHost!.ScreenChanged += value;
        remove => _viewHost!.ScreenChanged -= value;
    }

    #endregion

    /// <inheritdoc />
    public void AttachViewPresenter(IViewPresenter? viewPresenter)
    {
        // Any previous host and handler are disposed before new ones are built, so presenters can
        // be swapped.
        _viewHost?.TryDispose();
        _viewNavigationHandler?.TryDispose();

        if (viewPresenter is null)
        {
            return;
        }

        _viewHost = new ViewHost(_viewFactory, viewPresenter, _viewModelLocator, _loggerFactory.CreateLogger<ViewHost>(), true);
        // Screen changes and changes in the host's back-command state both re-evaluate this view
        // model's commands.
        _viewHost.ScreenChanged += WhenScreenChanges;
        _viewHost.NavigateBackCommand.CanExecuteChanged += WhenNavigateBackCanExecuteChanged;

        _viewNavigationHandler = new ViewNavigationHandler(_viewHost, _viewModelLocator, _loggerFactory);
    }

    /// <summary>
    /// Controls the navigate back button.
    /// </summary>
    public bool CanNavigateBack()
    {
        // For example, a stack of two with the plugin list on top gives false. A stack of one
        // holding another screen defers to that screen's view model. A deeper stack defers to the
        // host's own back command.
        if (_viewHost!.ViewStackCount <= 2 && _viewHost.CurrentScreen is PluginListMessage)
        {
            return false;
        }

        if (_viewHost.ViewStackCount <= 1)
        {
            return _viewHost.CurrentScreen?.GetViewModel() is IScreenViewModel viewModel
                && viewModel.CanNavigateBack();
        }

        return _viewHost.NavigateBackCommand.CanExecute(null);
    }

    /// <summary>
    /// Loads the utility and starts navigation on the home screen.
    /// </summary>
    public async Task Load()
    {
        var arguments = new List<string>(Environment.GetCommandLineArgs());
        // The first element from Environment.GetCommandLineArgs is the program's executable name,
        // not an argument.
        arguments.RemoveAt(0);

        var arg = new Arguments(arguments, _loggerFactory.CreateLogger<Arguments>());

        // The home screen goes up first, so an install screen is pushed on top of it.
        await ShowHomeScreen();

        // Active, Install and Repair all prepare an install from the manifest file. Uninstall and
        // Output only post a notification, and any other action does nothing.
        switch (arg.Action)
        {
            case Arguments.StartupAction.Active:
            case Arguments.StartupAction.Install:
                await PreparePluginInstall(arg.ManifestFile);
                break;

            case Arguments.StartupAction.Uninstall:
                UserNotificationPost.SendError("TODO - uninstall.", "TODO");
                break;

            case Arguments.StartupAction.Repair:
                await PreparePluginInstall(arg.ManifestFile);
                break;

            case Arguments.StartupAction.Output:
                UserNotificationPost.SendWarning("Not sure why we would need this.", "TODO");
                break;
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            // Only the navigation handler is released here; the host is not disposed in this
            // method.
            _viewNavigationHandler?.Dispose();
        }
    }

    /// <summary>
    /// Disables the create-plugin command while the creator screen is current.
    /// </summary>
    private bool CanShowCreatePluginScreen() => _viewHost!.CurrentScreen is not PluginCreatorMessage;

    /// <summary>
    /// Gets the version number.
    /// </summary>
    [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "<Pending>")]
    private string? GetVersion()
    {
        try
        {
            // Any exception is logged and turned into a null version.
            return System.Reflection.Assembly.GetExecutingAssembly().GetInformationalVersion();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex);
            return null;
        }
    }

    private void HandleTitleBarMessage(object recipient, TitleBarMessage message)
    {
        // When RequestTitle is true, the message is a query and gets the current title written
        // into it. Otherwise, its title is applied through the setter, so a blank title becomes
        // the default.
        if (message.RequestTitle)
        {
            message.Title = TitleBarText;
        }
        else
        {
            TitleBarText = message.Title;
        }
    }

    private void InvalidateCommands()
    {
        NavigateBackCommand.InvalidateCanExecute();
        ShowCreatePluginCommand.InvalidateCanExecute();
    }

    [RelayCommand(CanExecute = nameof(CanNavigateBack))]
    private async Task NavigateBack()
    {
        // Cleared on every call so that a stop from an earlier attempt does not block this one.
        _stopNavigatingBack = false;

        var message = new NavigatingBackMessage();
        // The sent message is awaited, so its recipients can finish before the stop flag is read.
        await WeakReferenceMessenger.Default.Send(message);

        if (_stopNavigatingBack)
        {
            return;
        }

        Logger.LogInformation(@"Navigating back from " + _viewHost!.CurrentScreen!.GetViewModelType()?.Name);
        await _viewHost.NavigateBackCommand.ExecuteAsync();

        // Once going back is no longer possible, the commands are refreshed so the back button
        // disables.
        if (!CanNavigateBack())
        {
            InvalidateCommands();
        }
    }

    /// <summary>
    /// Prepares a plugin installation (or upgrade if one already exists).
    /// </summary>
    /// <param name="mppFile">The file to upgrade.</param>
    private async Task PreparePluginInstall(string? mppFile)
    {
        // The progress indicator stays up for the whole method, including the failure path, and is
        // disposed when it exits.
        await using var progressMessage = await ProgressMessage.ShowAsync(Core.Properties.Resources.UnpackingPluginFileProgressMessage);

        Logger.LogDebug(@"Prepare Plugin Install started.");

        MirusPluginPackage? context;
        try
        {
            Logger.LogDebug(@"mppFile: {File}", mppFile);
            PluginManifest? manifest = null;

            var filePath = mppFile;

            // The extension check is an exact, case-sensitive match. "a.json" is read as a
            // manifest, and the path switches to that manifest's installed package; "a.JSON" or
            // "a.mpp" is used directly as the package path.
            if (@".json".Equals(Path.GetExtension(mppFile)))
            {
                Logger.LogDebug("Getting manifest from file");
                manifest = PluginManifest.FromFile(mppFile);

                if (manifest is not null)
                {
                    Logger.LogDebug("manifest display name: {DisplayName}", manifest.DisplayName);
                }

                filePath = MirusPluginPackage.GetInstalledPackagePath(manifest, _mirusPaths);
                Logger.LogDebug("bundle file path: {FilePath}", filePath);
            }

            try
            {
                // If building or opening the package throws, a package is built from the manifest
                // instead. That manifest is null when the input was not a .json file.
                context = new MirusPluginPackage(filePath, _mirusPaths, _loggerFactory);
                context.Open();
            }
            catch
            {
                context = new MirusPluginPackage(manifest, _mirusPaths, _loggerFactory, null);
            }

            // The install screen is shown first, and the package is then sent to messenger
            // recipients.
            var installMessage = new InstallPluginMessage(context);
            await installMessage.Show();

            WeakReferenceMessenger.Default.Send(context);
            context = null;
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown as an error whose OK action returns to the home
            // screen.
            Logger.LogError(ex, @"Failed to prepare plugin installation");
            await UserNotification.ShowError(Core.Properties.Resources.PluginUnpackFailureErrorMessage,
                Core.Properties.Resources.Error, NotificationAction.ForAction(ShowHomeScreen, ELBELIA.Alta.Properties.Resource.Ok, true));
        }
    }

    [RelayCommand(CanExecute = nameof(CanShowCreatePluginScreen))]
    private Task ShowCreatePlugin()
    {
        // A new creator message is built on each call.
        var creatorMessage = new PluginCreatorMessage();
        return creatorMessage.Show();
    }

    private async Task ShowHomeScreen()
    {
        Logger.LogInformation(@"Returning to home screen");
        await using var progressMessage = await ProgressMessage.ShowAsync();
        // On the first call, the home message is created as the first screen, with no animation
        // and no new instance. On later calls, the host navigates home first and the method stops
        // if that reports failure.
        if (_homeScreenMessage is null)
        {
            _homeScreenMessage = new PluginListMessage
            {
                NewInstance = false,
                Type = ScreenRequestType.First,
                Animation = AnimationType.None
            };
        }
        else
        {
            var result = await _viewHost!.NavigateHome().ConfigureAwait(false);
            if (!result)
            {
                return;
            }
        }

        // Nothing more is done when the home screen is already current.
        if (_viewHost!.CurrentScreen == _homeScreenMessage)
        {
            return;
        }

        // If the message still reports that it is showing without being current, it is hidden and
        // then shown again.
        if (_homeScreenMessage.IsShowing)
        {
            Logger.LogWarning("Manual re-show of home screen required");
            await _homeScreenMessage.Hide().ConfigureAwait(false);
        }

        await _homeScreenMessage.Show().ConfigureAwait(false);
    }

    private void WhenNavigateBackCanExecuteChanged(object? sender, EventArgs e) => InvalidateCommands();

    private void WhenScreenChanges(object? sender, EventArgs e)
    {
        // Returning to the plugin list switches the view context to the main menu and resets the
        // title bar with null.
        if (_viewHost!.CurrentScreen is PluginListMessage)
        {
            ViewContextHub.ChangeViewContext(this, MirusViewContext.MainMenu);
            TitleBarMessage.SetTitleBar(null);
        }

        // Every screen change re-evaluates both commands.
        InvalidateCommands();
    }
}
