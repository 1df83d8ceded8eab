/*
 * Main window view model: at construction it applies command-line flags to the app settings, sets
 * the global display units from them and subscribes to title bar messages. Navigation only works
 * once AttachViewPresenter has wrapped a presenter in a ViewHost; the IViewNavigation members
 * forward to that host and throw InvalidOperationException before it exists. Load shows a home
 * screen request that is created once and reused on later calls. The back command's CanExecute
 * looks at the host's stack, the current screen and the host's own back command, and it is
 * re-queried whenever the screen or that command changes. Ctrl+F8 toggles developer mode on the
 * home screen's view model.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using System.Windows.Input;
using Keyboard = System.Windows.Input.Keyboard;

namespace ELBELIA.ServiceApp.ViewModel
{
    [Injectable(InjectAs.Transient)]
    public partial class MainViewModel : ViewModelBase, IViewPresenterAttachable, IViewNavigation
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly IAppSettings _settings;
        private readonly IViewFactory _viewFactory;
        private readonly IViewModelLocator _viewModelLocator;

        /// <summary>
        /// Created by the first ShowHomeScreen call and reused afterwards, so later calls can
        /// compare it by reference with the host's current screen.
        /// </summary>
        private DevicesMessage _homeScreenMessage;
        /// <summary>
        /// Built together with each new ViewHost and disposed when that host is replaced or when
        /// this view model is disposed.
        /// </summary>
        private ViewNavigationHandler _viewNavigationHandler;

        [ObservableProperty]
        private bool _isConnected;


        /// <summary>
        /// Plain backing field, because the TitleBarText setter swaps in a default title before
        /// storing the value.
        /// </summary>
        private string _titleBarText;
        /// <summary>
        /// A change to View also re-queries NavigateBackCommand, so the back button's enabled state
        /// follows the displayed view.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(NavigateBackCommand))]
        private IView _view;

        /// <summary>
        /// Null until AttachViewPresenter runs, and replaced on every later attach.
        /// </summary>
        private ViewHost _viewHost;

        public MainViewModel(IViewFactory viewFactory, IViewModelLocator locator, IAppSettings settings,
            ILoggerFactory loggerFactory) : base(loggerFactory)
        {
            _viewFactory = viewFactory ?? throw new ArgumentNullException(nameof(viewFactory));
            _viewModelLocator = locator ?? throw new ArgumentNullException(nameof(locator));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

            // Must run before the units assignment below so that a -u flag has already updated
            // ImperialUnits when DisplayUnits is read.
            LoadCommandLineArgs();
            // DisplayUnits is static, so this choice applies to all formatting, not just to this
            // instance.
            DevicePropertyFormatter.DisplayUnits =
                _settings.ImperialUnits ? Units.English : Units.Metric;

            // The weak-reference messenger does not keep this instance alive just because it is
            // subscribed.
            WeakReferenceMessenger.Default.RegisterSafe(this, new MessageHandler<object, TitleBarMessage>(HandleTitleBarMessage));
        }

        #region Properties

        public string ApplicationVersion
        {
            get
            {
                // Reads the file version attribute from the executing assembly; First() throws if
                // the assembly has none.
                var versionAttr = (AssemblyFileVersionAttribute[])Assembly
                    .GetExecutingAssembly()
                    .GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);

                return versionAttr.First().Version;
            }
        }

        public string TitleBarText
        {
            get => _titleBarText;
            // Null, empty or whitespace titles become "ELBELIA Service"; any other text is stored
            // as given.
            protected set =>
                SetProperty(ref _titleBarText, string.IsNullOrWhiteSpace(value) ? "ELBELIA Service" : value);
        }

        #endregion

        [RelayCommand]
        private void PreviewKeyDown(KeyPressArgs args)
        {
            // A key press already handled by another element is ignored.
            if (args.Handled)
                return;

            // The modifier state comes from the live keyboard rather than from the event args.
            if ((Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) && (args.Key == System.Windows.Input.Key.F8))
                ToggleDeveloperMode();
        }

        private void ToggleDeveloperMode()
        {
            _homeScreenMessage.ViewModel?.ToggleDeveloperMode();
        }

        public Task Load() => ShowHomeScreen();

        #region IViewNavigation

        bool IViewNavigation.IsNavigatingHome => _viewHost.IsNavigatingHome;

        /// <summary>
        /// Handlers are attached to the host that exists at that moment; a host created by a later
        /// AttachViewPresenter starts without them.
        /// </summary>
        event EventHandler IViewNavigation.ScreenChanged
        {
            add
            {
                ThrowIfViewHostNull();
                _viewHost.ScreenChanged += value;
            }
            remove
            {
                ThrowIfViewHostNull();
                _viewHost.ScreenChanged -= value;
            }
        }

        ICommand IViewNavigation.NavigateBackCommand => NavigateBackCommand;

        Task IViewNavigation.HideView(ScreenRequest request)
        {
            ThrowIfViewHostNull();
            return _viewHost.HideView(request);
        }

        Task<bool> IViewNavigation.NavigateHome()
        {
            ThrowIfViewHostNull();
            return _viewHost.NavigateHome();
        }

        Task IViewNavigation.ShowView(ScreenRequest request)
        {
            ThrowIfViewHostNull();
            return _viewHost.ShowView(request);
        }

        ScreenChangeMessage IViewNavigation.CurrentScreen
        {
            get
            {
                ThrowIfViewHostNull();
                return _viewHost.CurrentScreen;
            }
        }

        IReadOnlyList<ScreenChangeMessage> IViewNavigation.Stack
        {
            get
            {
                ThrowIfViewHostNull();
                return _viewHost.Stack;
            }
        }

        #endregion

        /// <summary>
        /// Example: a stack of 2 with the home screen on top gives false. A stack of 1 with another
        /// screen defers to that screen's view model. A stack of 3 defers to the host's back
        /// command.
        /// </summary>
        public bool CanNavigateBack()
        {
            if (_viewHost == null)
                return false;

            // With at most two entries and the home screen showing, there is nothing to go back
            // to.
            if (_viewHost.ViewStackCount <= 2)
            {
                if (_viewHost.CurrentScreen is DevicesMessage)
                    return false;
            }

            // With a single entry, only the screen's own view model can allow back navigation;
            // screens that don't implement IScreenViewModel give false.
            if (_viewHost.ViewStackCount <= 1)
            {
                var test = _viewHost.CurrentScreen?.GetViewModel() as IScreenViewModel;
                if (test != null && test.CanNavigateBack())
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            return _viewHost.NavigateBackCommand.CanExecute(null);
        }

        public void AttachViewPresenter(IViewPresenter viewPresenter)
        {
            // The old host and handler are disposed before any new one is built, so two presenters
            // are never wired at once.
            _viewHost?.TryDispose(); // unhook the existing view presenter
            _viewNavigationHandler?.TryDispose(); // unhook current view presenter

            // A null presenter only detaches; _viewHost keeps its disposed instance.
            if (viewPresenter == null)
                return; // handles force un-attach during dispose

            // attach view presenter
            _viewHost = new ViewHost(_viewFactory, viewPresenter, _viewModelLocator, _loggerFactory.CreateLogger<ViewHost>(), true);
            // Screen changes and changes to the host's back command both make this view model's
            // NavigateBackCommand re-query CanNavigateBack.
            _viewHost.ScreenChanged += WhenScreenChanges;
            _viewHost.NavigateBackCommand.CanExecuteChanged += WhenNavigateBackCanExecuteChanged;

            _viewNavigationHandler = new ViewNavigationHandler(_viewHost, _viewModelLocator, _loggerFactory);
            return;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Only the handler is disposed here; the host is released by attaching a null
                // presenter.
                _viewNavigationHandler?.Dispose(); // handles nulls
            }
        }

        /// <summary>
        /// The message works both ways: a request gets the current title written into it, and
        /// anything else sets the title.
        /// </summary>
        private void HandleTitleBarMessage(object recipient, TitleBarMessage message)
        {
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
        }

        /// <summary>
        /// Looks for supported command line options and sets parameters.
        /// </summary>
        private void LoadCommandLineArgs()
        {
            var arguments = Environment.GetCommandLineArgs().ToList();
            // Element 0 of GetCommandLineArgs is the executable path, not a user argument.
            arguments.RemoveAt(0); // first argument is the path to the executable

            if (arguments.Count == 0)
                return;

            var argHandler = new CommandLineArgs(arguments);

            Logger.LogInformation("{Count} command line arguments were passed. '{Arguments}'", arguments.Count, argHandler);

            if (argHandler.HasFlag("-gg"))
            {
                // Takes the first parameter after -gg, or null if none was given.
                var folder = argHandler.GetParameters("-gg").FirstOrDefault();
                _settings.ActiveGrainGageFolder = folder;
            }

            // Skip flags are checked first, so they win when a force flag is also passed.
            if (argHandler.HasFlag("-novalid") || argHandler.HasFlag("-nv") || argHandler.HasFlag("-sv") || argHandler.HasFlag("-skipvalid"))
            {
                _settings.SkipModuleValidation = true;
            }
            else if (argHandler.HasFlag("-forcevalid") || argHandler.HasFlag("-fv"))
            {
                _settings.SkipModuleValidation = false;
            }

            // No flag turns initialization back on; without one of these flags the setting is left
            // unchanged.
            if (argHandler.HasFlag("-noinit") || argHandler.HasFlag("-ni") || argHandler.HasFlag("-si") || argHandler.HasFlag("-skipinit"))
            {
                _settings.SkipInitialization = true;
            }

            // As with validation, the skip flags take precedence over the force-refresh flags.
            if (argHandler.HasFlag("-skipsettingsrefresh") || argHandler.HasFlag("-skipsettings") || argHandler.HasFlag("-ns") || argHandler.HasFlag("-ss"))
            {
                _settings.SkipSettingsRefresh = true;
            }
            else if (argHandler.HasFlag("-forcerefresh") || argHandler.HasFlag("-fs") || argHandler.HasFlag("-pullsettings"))
            {
                _settings.SkipSettingsRefresh = false;
            }

            if (argHandler.HasFlag("-u"))
            {
                var geoMaticPortName = argHandler.GetParameters("-u").FirstOrDefault();

                if (geoMaticPortName != null)
                {
                    // Case-insensitive match: "English" (the enum name), "imperial", "i", "1" or
                    // "2" select imperial units; any other value, such as "metric" or "0", selects
                    // metric.
                    if (string.Equals(geoMaticPortName, Units.English.ToString(), StringComparison.OrdinalIgnoreCase)
                     || string.Equals(geoMaticPortName, "imperial", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(geoMaticPortName, "i", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(geoMaticPortName, "1", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(geoMaticPortName, "2", StringComparison.OrdinalIgnoreCase)
                       )
                    {
                        _settings.ImperialUnits = true;
                    }
                    else
                    {
                        _settings.ImperialUnits = false;
                    }
                }
                else
                {
                    // The stored ImperialUnits value is kept and logged.
                    Logger.LogWarning("Unit flag was set but no parameter was included. Default {Value} will be used.", _settings.ImperialUnits);
                }
            }
        }

        [RelayCommand(CanExecute = nameof(CanNavigateBack))]
        private async Task NavigateBack()
        {
            ThrowIfViewHostNull();
            Logger.LogInformation("Navigating back from " + _viewHost.CurrentScreen.GetViewModelType()?.Name);

            // The host performs the actual pop; this command only wraps it with logging and the
            // can-execute refresh.
            await _viewHost.NavigateBackCommand.ExecuteAsync();
            
            // Once back navigation is no longer possible, re-querying the command lets the button
            // disable itself.
            if (!CanNavigateBack())
                InvalidateCommands();
        }

        private async Task ShowHomeScreen()
        {
            ThrowIfViewHostNull();

            Logger.LogInformation("Returning to home screen");

            // The progress indicator is disposed when the block ends, including the early return
            // after a failed NavigateHome.
            await using (await ProgressMessage.ShowAsync())
            {
                // The first call only creates the request and shows it below. Later calls first
                // ask the host to unwind to home and stop if it refuses.
                if (_homeScreenMessage == null)
                {
                    _homeScreenMessage = new DevicesMessage {NewInstance = false, Type = ScreenRequestType.Screen, Animation = AnimationType.None};
                }
                else
                {
                    // ConfigureAwait(false) lets the rest of this method continue on a thread-pool
                    // thread.
                    var navigated = await _viewHost.NavigateHome().ConfigureAwait(false);
                    if (!navigated)
                        return;
                }

                // Reference comparison: the home screen is shown only if the host's current screen
                // is not this exact request.
                if (_viewHost.CurrentScreen != _homeScreenMessage)
                {
                    // A request still marked as showing that is not current is hidden first, so
                    // that Show runs from a clean state.
                    if (_homeScreenMessage.IsShowing)
                    {
                        Logger.LogWarning("Manual re-show of home screen required");
                        await _homeScreenMessage.Hide().ConfigureAwait(false);
                    }

                    await _homeScreenMessage.Show().ConfigureAwait(false);
                }
            }
        }

        private void ThrowIfViewHostNull() {
            if (_viewHost == null)
                throw new InvalidOperationException("The view host isn't available yet");
        }

        private void WhenNavigateBackCanExecuteChanged(object sender, EventArgs e) => InvalidateCommands();

        /// <summary>
        /// Arriving at a DevicesMessage screen switches the context to the main menu and passes
        /// null to SetTitleBar. Every screen change then re-queries the back command.
        /// </summary>
        private void WhenScreenChanges(object sender, EventArgs e)
        {
            if (_viewHost?.CurrentScreen is DevicesMessage)
            {
                ViewContextHub.ChangeViewContext(this, MirusViewContext.MainMenu);
                TitleBarMessage.SetTitleBar(null);
            }

            InvalidateCommands();
        }
    }
}
