using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Plugins;
using Microsoft.Extensions.Logging;
using System.Windows.Input;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// The field application's shell: it shows the screens requested for the main window's navigation
/// token, starts on the main menu, and runs the licensing start-up flow once that is shown.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase, IViewPresenterAttachable, IViewNavigation
{
    private readonly IAccountManager _accountManager;
    private readonly ILicenseFlowManager _licenseFlowManager;
    private readonly ILoggerFactory _loggerFactory;
    private readonly INotificationService _notificationService;
    private readonly IPluginAccessor _pluginAccessor;
    private readonly IViewFactory _viewFactory;
    private readonly IViewModelLocator _viewModelLocator;

    private MainMenuMessage? _homeScreenMessage;
    private ViewNavigationHandler? _viewNavigationHandler;
    private ViewHost? _viewHost;

    [ObservableProperty]
    private string? _titleBarText;

    public MainWindowViewModel(IViewFactory viewFactory, IViewModelLocator locator, IAccountManager accountManager,
        ILicenseFlowManager licenseFlowManager, INotificationService notificationService, IPluginAccessor pluginAccessor, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
        _viewModelLocator = locator ?? throw new ArgumentNullException(nameof(locator));
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _licenseFlowManager = licenseFlowManager ?? throw new ArgumentNullException(nameof(licenseFlowManager));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _pluginAccessor = pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        WeakReferenceMessenger.Default.RegisterSafe(this, new MessageHandler<object, TitleBarMessage>(HandleTitleBarMessage));
    }

    /// <summary>
    /// Shows the home screen, then runs the licensing start-up flow, which may put its own screen
    /// (the account menu, the licence list) over it.
    /// </summary>
    public async Task Load()
    {
        await ShowHome();
        await RunLicenseStartupFlow();
    }

    /// <summary>
    /// Passes a key pressed in the main window to every enabled plugin key handler.
    /// </summary>
    public void HandleKeyPress(Key key, ModifierKeys modifierKeys)
    {
        foreach (var keyHandler in _pluginAccessor.Plugins.KeyHandlerServices.EnabledServiceInterfaces)
            keyHandler.HandleKeyPress(key, modifierKeys);
    }

    #region IViewNavigation

    public ScreenChangeMessage? CurrentScreen => ViewHost.CurrentScreen;

    public bool IsNavigatingHome => ViewHost.IsNavigatingHome;

    ICommand IViewNavigation.NavigateBackCommand => ViewHost.NavigateBackCommand;

    public IReadOnlyList<ScreenChangeMessage> Stack => ViewHost.Stack;

    public bool CanNavigateBack() => _viewHost?.CanNavigateBack() == true;

    public Task HideView(ScreenRequest request) => ViewHost.HideView(request);

    public Task<bool> NavigateHome() => ViewHost.NavigateHome();

    public event EventHandler? ScreenChanged
    {
        add => ViewHost.ScreenChanged += value;
        remove => ViewHost.ScreenChanged -= value;
    }

    public Task ShowView(ScreenRequest request) => ViewHost.ShowView(request);

    #endregion

    /// <summary>
    /// Throws until the window has attached its presenter.
    /// </summary>
    private ViewHost ViewHost => _viewHost ?? throw new InvalidOperationException("The view host isn't available yet");

    public void AttachViewPresenter(IViewPresenter viewPresenter)
    {
        _viewHost?.TryDispose();
        _viewNavigationHandler?.TryDispose();

        if (viewPresenter == null)
            return;

        _viewHost = new ViewHost(_viewFactory, viewPresenter, _viewModelLocator, _loggerFactory.CreateLogger<ViewHost>());
        _viewHost.NavigateBackCommand.CanExecuteChanged += (_, _) => NavigateBackCommand.NotifyCanExecuteChanged();
        // Screens requested without a token, or with the main window's, are shown here.
        _viewNavigationHandler = new ViewNavigationHandler(NavigationTokens.MainWindow, _viewHost, _viewModelLocator, _loggerFactory);
    }

    [RelayCommand]
    private async Task ShowHome()
    {
        if (_homeScreenMessage == null)
        {
            _homeScreenMessage = new MainMenuMessage { NewInstance = false, Animation = AnimationType.None };
        }
        else if (!await ViewHost.NavigateHome().ConfigureAwait(false))
        {
            return;
        }

        if (ViewHost.CurrentScreen != _homeScreenMessage)
        {
            await _homeScreenMessage.Show().ConfigureAwait(false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanNavigateBack))]
    private Task NavigateBack() => ViewHost.NavigateBackCommand.ExecuteAsync(null);

    /// <summary>
    /// The start-up flow needs a signed-in account; with none there is no licence, and the account
    /// menu (where the flow sends a start without a licence) is shown.
    /// </summary>
    private async Task RunLicenseStartupFlow()
    {
        if (await _accountManager.RefreshActiveUserAccount().ConfigureAwait(false) is null)
        {
            await _notificationService.ShowUserAccountMenu().ConfigureAwait(false);
            return;
        }

        await _licenseFlowManager.RunStartupFlowAsync().ConfigureAwait(false);
    }

    private void HandleTitleBarMessage(object recipient, TitleBarMessage message)
    {
        if (message.RequestTitle)
            message.Title = TitleBarText;
        else
            TitleBarText = message.Title;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            _viewNavigationHandler?.Dispose();
        }
    }
}
