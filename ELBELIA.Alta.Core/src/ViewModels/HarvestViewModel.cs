/*
 * Runs the harvest screen. When the screen appears, each enabled harvest service is told to enter
 * harvest, and its buttons are wrapped in proxies. The proxies sit in a source list, whose sorted
 * view the UI binds to. The last used sub-screen is then restored, and the user is warned if the
 * next plots already hold data. Screen switches arrive as hub requests, which set CurrentScreen
 * and CurrentScreenRequest; the generated change hooks move the selection, hide the old request
 * and remember the new one by name. The cycle button is docked, floating in its own window or
 * hidden, and this is recomputed when the countdown settings or the state machine change. Going
 * back checks for cycling, lets listeners cancel, asks the user, stops collection and tells
 * services to exit harvest.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DynamicData;
using DynamicData.Binding;
using ELBELIA.Alta.Harvest;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.ViewModels.Setup;
using DorneBex.Core;
using DorneBex.Core.Properties;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf;
using Microsoft.Extensions.Logging;
using AsyncAwaitBestPractices;
using System.Windows.Input;
using Resource = ELBELIA.Alta.Properties.Resource;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// Provides the view model for the harvest screen that should be the main screen for all
/// activities unless there is a plugin controlling that screen. The harvest screen displays the
/// harvest name and the harvest buttons for the user to use during harvest.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class HarvestViewModel : ScreenViewModel<HarvestMessage>, IHarvestScreenManager
{
    /// <summary>
    /// Used to marshal the button collection's changes onto the UI thread, and to run the cycle
    /// command when Enter is pressed.
    /// </summary>
    private readonly IAsyncDispatcher _dispatcher;

    /// <summary>
    /// This token will be used to indicate that cycling is halted because the plot collector has halted.
    /// </summary>
    private const string CollectionHaltedToken = "collectionHalted";

    /// <summary>
    /// Set only in Harvest navigation order. It keeps the collector instance that was subscribed
    /// to, so Dispose can unsubscribe from that same instance even if the active collector changes
    /// later.
    /// </summary>
    private readonly ELBELIA.Devices.IPlotCollector _activePlotCollector;

    /// <summary>
    /// Sorted, UI-bound view of _buttonsSource, filled by the DynamicData pipeline built in the
    /// constructor.
    /// </summary>
    private readonly ReadOnlyObservableCollection<HarvestButtonProxy> _buttons;

    /// <summary>
    /// Holds the proxies in insertion order. Buttons reads from here, so its order is the order the
    /// services added them, not the sorted order.
    /// </summary>
    private readonly SourceList<HarvestButtonProxy> _buttonsSource;

    /// <summary>
    /// Built only when a floating window is first needed. Dispose checks IsValueCreated, so an
    /// unused floating view model is never created just to be disposed.
    /// </summary>
    private readonly Lazy<FloatingCycleButtonViewModel> _floatingViewModel;

    private readonly IMapStorageAccess _mapStorageAccess;

    private readonly INavigator _navigator;

    private readonly IPlotDataPersistenceNotifier _notifier;

    private readonly IPluginAccessor _pluginAccessor;

    private readonly ISettings _settings;

    private readonly IViewFactory _viewFactory;

    private readonly IViewNavigation _viewNavigation;

    /// <summary>
    /// The view shown as the current harvest sub-screen, set together with CurrentScreenRequest
    /// when a hub request is handled.
    /// </summary>
    [ObservableProperty]
    private IView? _currentScreen;

    /// <summary>
    /// Changing this property runs OnCurrentScreenRequestChanging and
    /// OnCurrentScreenRequestChanged, which keep button selection and the saved last screen in
    /// step.
    /// </summary>
    [ObservableProperty]
    private HarvestScreenRequest? _currentScreenRequest;

    /// <summary>
    /// Where the view should place the cycle button; UpdateCycleButton computes it.
    /// </summary>
    [ObservableProperty]
    private CycleButtonPosition _cycleButtonLocation;

    /// <summary>
    /// Most recent halted warning, kept so it can be dismissed when collection resumes.
    /// </summary>
    private UserNotification? _haltedNotification;

    /// <summary>
    /// Registration that lets requests for the harvest screen reach this instance. While it is
    /// non-null, screen changes are also raised on the hub.
    /// </summary>
    private HarvestScreenManager? _harvestScreenManager;

    public HarvestViewModel(
        IPluginAccessor pluginAccessor,
        INavigator navigator,
        ICycleButtonStateMachine cycleButtonStateMachine,
        IViewNavigation viewNavigation,
        IMapStorageAccess mapStorageAccess,
        ISettings settings,
        IAsyncDispatcher dispatcher,
        IPlotDataPersistenceNotifier notifier,
        IViewFactory viewFactory,
        ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        // The guards run before registering, so a null argument throws without leaving a
        // registration behind.
        ArgumentNullException.ThrowIfNull(pluginAccessor);
        ArgumentNullException.ThrowIfNull(cycleButtonStateMachine);
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(viewNavigation);
        ArgumentNullException.ThrowIfNull(mapStorageAccess);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(viewFactory);
        ArgumentNullException.ThrowIfNull(dispatcher);

        // DYN-2726 Register to receive requests for the harvest screen service.
        _harvestScreenManager = HarvestScreenManager.Register(this);

        // Any failure after registration disposes the registration and rethrows, so a half-built
        // instance stays unregistered.
        try
        {
            _pluginAccessor = pluginAccessor;
            _navigator = navigator;
            _viewNavigation = viewNavigation;
            _mapStorageAccess = mapStorageAccess;
            _settings = settings;
            _notifier = notifier;
            _viewFactory = viewFactory;
            _dispatcher = dispatcher;

            // The factory captures the state machine passed in. Even in non-harvest orders the
            // floating view model gets that machine, not the no-op one.
            _floatingViewModel = new Lazy<FloatingCycleButtonViewModel>(() => new FloatingCycleButtonViewModel(_pluginAccessor, _settings, cycleButtonStateMachine, loggerFactory.CreateLogger<FloatingCycleButtonViewModel>()));

            // Only navigation order of harvest should interact with the cycle button state machine or
            // the plot collector.
            if (_pluginAccessor.Plugins.NavigationServices.NavigationOrder == NavigationOrder.Harvest)
            {
                // CycleButtonStateMachine is a get-only property, so it can only be assigned here
                // in the constructor.
                CycleButtonStateMachine = cycleButtonStateMachine;
                _activePlotCollector = ActivePlotCollector;
                ActivePlotCollector.CollectionHaltedChanged += WhenCollectionHaltedChanges;
            }
            else if (_settings.LastDevice != null && _pluginAccessor.AllEnabledDeviceInterfaces.Count == 0)
            {
                // clear LastDevice if we no longer have any devices to reach.
                _settings.LastDevice = null;
                // Saved at once so the cleared device persists even if the harvest screen is never
                // used.
                _settings.Save();
            }

            if (CycleButtonStateMachine == null)
            {
                // Orders other than Harvest fall back to a no-op machine, so later code always has
                // an instance to subscribe to and query.
                CycleButtonStateMachine = new NoOpCycleButton();
            }

            // Must follow the assignment above, because it subscribes to events on
            // CycleButtonStateMachine.
            SetupCycleButton();

            _navigator.NavigationPathCompleted += WhenNavigationPathCompletes;
            _navigator.CurrentCollectorPieceChanged += WhenCollectorPieceChanges;
            _navigator.RowCompleted += WhenRowCompletes;

            // Shows the sub-map's name when a sub-map is active; otherwise it shows the map's own
            // name.
            TitleBarMessage.SetTitleBar(_mapStorageAccess.MapContext.SubMapContext != null ? _mapStorageAccess.MapContext.SubMapContext.Name : _mapStorageAccess.MapContext.Name);

            // DisposeWith ties the source list's lifetime to this view model.
            _buttonsSource = new SourceList<HarvestButtonProxy>().DisposeWith(this);

            // Sorts by SortOrder, so buttons added with orders 3, 1 and 2 show as 1, 2, 3. Each
            // added proxy gets the Requery handler and each removed one loses it; the true flag
            // makes this also run for Clear(). Changes are marshalled through the dispatcher
            // before they are bound to _buttons.
            _buttonsSource
                .Connect()
                .Sort(SortExpressionComparer<HarvestButtonProxy>.Ascending(b => b.SortOrder))
                .OnItemAdded(p => p.Requery += WhenButtonProxyRequerySuggested)
                .OnItemRemoved(p => p.Requery -= WhenButtonProxyRequerySuggested, true /* because we call Clear() so don't need to dispose, we need to unregister from the buttons as well */)
                .ObserveOnUI(dispatcher)
                .Bind(out _buttons)
                .Subscribe()
                .DisposeWith(this);
        }
        catch
        {
            // DYN-2726 Ensure that the request for the harvest screen service is disposed if there's an exception.
            _harvestScreenManager.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The real state machine in Harvest navigation order; a NoOpCycleButton in every other order.
    /// </summary>
    public ICycleButtonStateMachine CycleButtonStateMachine { get; }

    /// <summary>
    /// Non-null only while the floating style is active and its window has not been closed or
    /// hidden by the user.
    /// </summary>
    public IWindowView? FloatingButton { get; private set; }

    public ReadOnlyObservableCollection<HarvestButtonProxy> ProxyButtons => _buttons;

    /// <summary>
    /// Gets the plot collector service if one is currently active or null if one is not active.
    /// Read-only
    /// </summary>
    protected ELBELIA.Devices.IPlotCollector ActivePlotCollector => _pluginAccessor.Plugins.PlotCollectors?.ActivePlotCollectorInterface;

    /// <summary>
    /// A fresh snapshot on each read. It follows source insertion order, unlike ProxyButtons, which
    /// is sorted.
    /// </summary>
    public ImmutableList<HarvestButton> Buttons => _buttonsSource.Items.Select(p => p.Button).ToImmutableList();

    /// <summary>
    /// Gets a task that completes when the harvest screen is no longer displayed because another
    /// screen was shown. The boolean value is true if returning to the main menu was handled and
    /// false if not.
    /// </summary>
    public Task<bool> ReturnToMainMenu() => _viewNavigation.NavigateHome();

    /// <summary>
    /// Back navigation is always offered; OnNavigateBack decides whether to stay by setting
    /// args.Handled.
    /// </summary>
    public override bool CanNavigateBack() => true;

    /// <summary>
    /// Checks the current collector piece's plots in order. Each plot is looked up for data without
    /// a repetitive id, then for today's. The first plot with data is returned; for plots A and B
    /// where only B has today's data, the result is (true, B). With no piece or no collectors the
    /// list is empty and the result is (false, null).
    /// </summary>
    public async Task<(bool hasData, PlotKey location)> CheckForDataInNextPlots()
    {
        IEnumerable<PlotKey> plots = _navigator.CurrentCollectorPiece?.Collectors?.Select(plot => new PlotKey(plot)) ?? [];
        foreach (var plotKey in plots)
        {
            var hasAny = await _mapStorageAccess.CachedStorage.HasAnyGrainGageData(plotKey, RepetitiveId.None);
            if (!hasAny)
            {
                hasAny = await _mapStorageAccess.CachedStorage.HasAnyGrainGageData(plotKey, RepetitiveId.Today);
            }

            if (hasAny)
            {
                return (true, plotKey);
            }
        }

        return (false, null);
    }

    /// <summary>
    /// The halted check, the button rebuild, the screen restore and the data check run in sequence
    /// on each appearance.
    /// </summary>
    public override async Task OnAppeared(HarvestMessage message)
    {
        await base.OnAppeared(message);

        // Only Harvest order subscribes to the collector, so only Harvest order shows the halted
        // warning here.
        if (_pluginAccessor.Plugins.NavigationServices.NavigationOrder == NavigationOrder.Harvest && ActivePlotCollector.IsCollectionHalted)
        {
            await ShowCollectionHaltedMessage();
        }

        var configuration = new HarvestConfiguration(_pluginAccessor.Plugins.NavigationServices.NavigationOrder, _pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface);

        // Clears the proxies from any earlier appearance so buttons are not duplicated.
        DisposeButtonProxies();

        // Services are awaited one at a time and null entries are skipped. Each service has
        // entered harvest before its buttons are read, and Buttons keeps this service order.
        foreach (var service in _pluginAccessor.Plugins.HarvestServices.EnabledServiceInterfaces.Where(service => service != null))
        {
            await service.OnEnterHarvest(configuration);
            if (service.HarvestButtons != null)
            {
                _buttonsSource.AddRange(service.HarvestButtons.Select(button => new HarvestButtonProxy(this, button)));
            }
        }

        // Runs after all buttons are added, because the restore searches Buttons by name.
        await RestoreLastHarvestScreen();

        await CheckForPreviouslyCollectedHarvestData();
    }

    public override async Task OnAppearing(HarvestMessage message)
    {
        await base.OnAppearing(message);

        // Hub and messenger subscriptions live only while the screen is shown, and are undone in
        // OnDisappeared.
        HarvestScreenHub.ShowHarvestScreenRequest += WhenShowHarvestScreenRequestReceived;

        WeakReferenceMessenger.Default.RegisterSafe<ShutdownPendingMessage>(this, WhenShutdownMessageReceived);
        WeakReferenceMessenger.Default.RegisterSafe<NotificationMessage<string>>(this, HandleNotifications);
    }

    public override async Task OnDisappeared(HarvestMessage message)
    {
        await base.OnDisappeared(message);

        HarvestScreenHub.ShowHarvestScreenRequest -= WhenShowHarvestScreenRequestReceived;

        // Removes both the shutdown and the notification registrations made in OnAppearing.
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    /// <summary>
    /// Setting args.Handled to true keeps the harvest screen. Each early return below sets it,
    /// except the user's No, which sets it through its action.
    /// </summary>
    public override async Task OnNavigateBack(BackNavigationArgs args)
    {
        ICycleButtonStateMachine buttonMachine = CycleButtonStateMachine;
        // Leaving is refused while the collector is cycling or a plot is in progress, or while the
        // state machine is counting down or has started a plot.
        if (ActivePlotCollector is { IsCycling: true } or { IsPlotInProgress: true } ||
            buttonMachine?.IsCountingDown == true ||
            buttonMachine?.IsPlotStarted == true)
        {
            args.Handled = true;
            await UserNotification.ShowError(
                Resource
                    .HarvestViewModel_HandleNotifications_Returning_to_the_main_menu_is_not_allowed_while_the_device_is_cycling___Please_end_the_current_plot_before_returning_to_the_main_menu_,
                Resource.HarvestViewModel_HandleNotifications_Device_is_cycling);
            return;
        }

        // Recipients of the pending message can set Cancel. The message is awaited so their
        // replies are in before Cancel is read.
        var exitPending = WeakReferenceMessenger.Default.Send(new HarvestExitPendingMessage());
        await exitPending;
        if (exitPending.Cancel)
        {
            args.Handled = true;
            return;
        }

        // Yes is a no-op, so Handled stays false and the exit goes on; No sets Handled before the
        // awaited notification finishes.
        var notification = await BlockingUserNotification.ShowWarning(
            Resource.HarvestViewModel_HandleNotifications_Do_you_want_to_return_to_the_main_menu_,
            Resource.HarvestViewModel_HandleNotifications_Are_you_sure_,
            NotificationAction.NoOp(Resource.Yes_Button_Text),
            NotificationAction.ForAction(() => args.Handled = true, Resource.No_Button_Text, true));
        await notification;

        if (args.Handled)
        {
            return;
        }

        // turn off the collector
        if (ActivePlotCollector is { CollectionEnabled: true })
        {
            Logger.LogDebug("Stopping collection");

            // Collection is stopped on a pool thread. A failure is logged and shown to the user
            // but not rethrown, so the exit continues even if stopping fails.
            await Task.Run(async () =>
            {
                try
                {
                    await ActivePlotCollector.StopCollection();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex);
                    _ = await UserNotification.ShowError(ex.Message, Resource.MainWindowViewModel_ReturnToMainMenu_Device_Error_Occurred);
                }
            });
        }

        // The exiting message goes out after collection stops. Services get OnExitHarvest next,
        // and only then does the base navigate.
        await WeakReferenceMessenger.Default.Send(new HarvestExitingMessage());

        // A null service list is treated as empty.
        await (_pluginAccessor.Plugins.HarvestServices.EnabledServiceInterfaces ?? []).ForEachAsync(service => new ValueTask(service.OnExitHarvest()));

        await base.OnNavigateBack(args);
    }

    /// <summary>
    /// Clearing CurrentScreenRequest runs the change hooks, which deselect and hide the current
    /// request. Because _harvestScreenManager is still set at that point, the hub also hears that
    /// the screen became null.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        CurrentScreen = null;
        CurrentScreenRequest = null;

        _navigator.NavigationPathCompleted -= WhenNavigationPathCompletes;
        _navigator.CurrentCollectorPieceChanged -= WhenCollectorPieceChanges;
        _navigator.RowCompleted -= WhenRowCompletes;
        if (_activePlotCollector is not null)
        {
            _activePlotCollector.CollectionHaltedChanged -= WhenCollectionHaltedChanges;
        }

        _settings.CountdownCycleDataChanged -= WhenCountdownCycleDataChanges;

        HarvestScreenHub.ShowHarvestScreenRequest -= WhenShowHarvestScreenRequestReceived;

        WeakReferenceMessenger.Default.UnregisterAll(this);

        if (FloatingButton != null)
        {
            FloatingButton.Closed -= WhenFloatingButtonCloses;
            FloatingButton.IsVisibleChanged -= WhenFloatingButtonVisibilityChanged;
            FloatingButton.Close();
            FloatingButton = null;
        }

        DisposeButtonProxies();

        // DYN-2726 Unregister the service for requesting the harvest screen.
        _harvestScreenManager?.Dispose();
        _harvestScreenManager = null;

        if (_floatingViewModel.IsValueCreated)
        {
            _floatingViewModel.Value.Dispose();
        }
    }

    /// <summary>
    /// Each bound proxy is disposed first. Clearing the source then runs the removal hook, which
    /// detaches Requery, and the UI sees the emptied list.
    /// </summary>
    private void DisposeButtonProxies()
    {
        _buttons?.ForEach(button => button.Dispose());

        // Clear the source list so the UI gets updated.
        _buttonsSource.Clear();
    }

    /// <summary>
    /// The overwrite warning only applies in Harvest navigation order.
    /// </summary>
    private async Task CheckForPreviouslyCollectedHarvestData()
    {
        if (_navigator.NavigationOrder == NavigationOrder.Harvest)
        {
            var (hasData, location) = await CheckForDataInNextPlots();
            if (hasData)
            {
                await ShowOverwriteDataMessage(location);
            }
        }
    }

    /// <summary>
    /// Handlers are detached before unbinding, so later Closed or visibility events from the window
    /// do not dock again. The window is not closed here, because the callers run when the user
    /// already closed or hid it.
    /// </summary>
    private void DockCycleButton()
    {
        if (FloatingButton is { })
        {
            FloatingButton.IsVisibleChanged -= WhenFloatingButtonVisibilityChanged;
            FloatingButton.Closed -= WhenFloatingButtonCloses;

            ((IView)FloatingButton)?.BindViewModel(null);
            FloatingButton = null;
        }

        // Update the setting to indicate that we should be docked.
        CountdownCycleData data = _settings.CountdownCycleData;
        // Copies every field of the current data except the third, which is passed as true.
        var newData = new CountdownCycleData(
            data.InCountdownMode,
            data.CountdownDisplay,
            true,
            data.FloatingSize,
            data.InRightPosition,
            data.CountdownTime);
        _settings.SaveCountdownCycleData(newData);
    }

    /// <summary>
    /// Only note taking and harvest keep a last screen; any other order throws.
    /// </summary>
    private string GetLastActiveScreen()
    {
        return _navigator.NavigationOrder switch
        {
            NavigationOrder.NoteTaking => _settings.LastNoteTakingScreen,
            NavigationOrder.Harvest => _settings.LastHarvestScreen,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Only "EnterPressed" is handled. Other recipients first get the chance to veto through
    /// PreventEnterPressMessage. If none does, and the cycle command can run, it runs on the
    /// dispatcher without being awaited.
    /// </summary>
    private void HandleNotifications(object? recipient, NotificationMessage<string> message)
    {
        // Ignore Enter click requests if the Cancel button is an invokable command.  We don't
        // want to clear cancellable controls.
        if (message.Notification == "EnterPressed")
        {
            var preventEnter = new PreventEnterPressMessage();
            WeakReferenceMessenger.Default.Send(preventEnter);
            if (!preventEnter.PreventEnter)
            {
                if (CycleButtonStateMachine?.ClickButtonCommand != null && CycleButtonStateMachine.ClickButtonCommand.CanExecute(null))
                {
                    _dispatcher.InvokeAsync(() => CycleButtonStateMachine.ClickButtonCommand.ExecuteAsync()).SafeFireAndForget();
                }
            }
        }
    }

    /// <summary>
    /// Releases the lock with the same token ShowCollectionHaltedMessage placed, so other holders
    /// of the cycle lock are not affected.
    /// </summary>
    private void HideCollectionHaltedMessage()
    {
        _haltedNotification?.Dismiss();
        CycleButtonStateMachine.ReleaseCycleLock(CollectionHaltedToken);
    }

    /// <summary>
    /// Runs before the property changes, so the outgoing request is deselected and hidden while it
    /// is still reachable as oldValue.
    /// </summary>
    partial void OnCurrentScreenRequestChanging(HarvestScreenRequest? oldValue, HarvestScreenRequest? newValue)
    {
        if (oldValue != null)
        {
            oldValue.Button.IsSelected = false;
            oldValue.Hide();
        }
    }

    /// <summary>
    /// The new request's button is selected and its name saved as the last screen. The hub is told
    /// of the change only while this instance is still registered.
    /// </summary>
    partial void OnCurrentScreenRequestChanged(HarvestScreenRequest? oldValue, HarvestScreenRequest? newValue)
    {
        if (newValue != null)
        {
            newValue.Button.IsSelected = true;
            SetLastActiveScreen(newValue);
        }

        if (_harvestScreenManager != null)
        {
            HarvestScreenHub.RaiseHarvestScreenChanged(_harvestScreenManager, oldValue?.Button, newValue?.Button);
        }
    }

    /// <summary>
    /// Offered as the Continue action when a random navigation path completes. It only clicks the
    /// cycle button when Start is showing.
    /// </summary>
    [RelayCommand]
    private async Task RandomHarvestContinue()
    {
        if (!CycleButtonStateMachine.IsStartVisible)
        {
            return;
        }

        await CycleButtonStateMachine.ClickButtonCommand.ExecuteAsync();
    }

    /// <summary>
    /// Restores the last harvest screen if one exists. This is stored in the setting.
    /// </summary>
    /// <returns>Task representing the work</returns>
    private async Task RestoreLastHarvestScreen()
    {
        // Throws for navigation orders other than note taking and harvest.
        var lastActive = GetLastActiveScreen();
        if (!string.IsNullOrEmpty(lastActive))
        {
            // Runs each matching, executable button and stops once one has produced a screen.
            foreach (var button in Buttons)
            {
                if (button.Name.Equals(lastActive) && button.Command.CanExecute(null))
                {
                    await button.Command.ExecuteAsync();

                    if (CurrentScreen != null)
                    {
                        return;
                    }
                }
            }
        }

        // The Quad button runs whenever it can execute, even if a screen is already showing. The
        // fallback below runs only when Quad cannot run and no screen is shown.
        var quadButton = Buttons.FirstOrDefault(button => button.Name.Equals("Quad"));
        if (quadButton?.Command?.CanExecute(null) == true)
        {
            await quadButton.Command.ExecuteAsync();
        }
        else if (CurrentScreen is null)
        {
            // If no quad screen then select the first exclusive selected button screen.
            Logger.LogWarning("No quad button found to select by default");
            // Takes buttons in service insertion order and stops at the first non-exclusive screen
            // requester that produces a screen.
            foreach (var button in Buttons)
            {
                if (!button.IsExclusiveSelection && button.IsHarvestScreenRequester)
                {
                    await button.Command.ExecuteAsync();
                    if (CurrentScreen is not null)
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A null request is ignored, so clearing the current screen never erases the saved name.
    /// </summary>
    private void SetLastActiveScreen(HarvestScreenRequest? request)
    {
        if (request == null)
        {
            return;
        }

        switch (_navigator.NavigationOrder)
        {
            case NavigationOrder.NoteTaking:
                _settings.LastNoteTakingScreen = request.Button.Name;
                break;
            case NavigationOrder.Harvest:
                _settings.LastHarvestScreen = request.Button.Name;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// In Harvest order it subscribes to settings and state machine changes. It also turns
    /// countdown mode off and saves, if the active collector does not support countdown. Placement
    /// is computed for every order.
    /// </summary>
    private void SetupCycleButton()
    {
        if (_pluginAccessor.Plugins.NavigationServices.NavigationOrder == NavigationOrder.Harvest)
        {
            _settings.CountdownCycleDataChanged += WhenCountdownCycleDataChanges;
            CycleButtonStateMachine.StartButtonClicked += WhenStartButtonIsClicked;
            CycleButtonStateMachine.PropertyChanged += WhenCycleButtonPropertyChanged;

            CountdownCycleData cycleButtonData = _settings.CountdownCycleData;

            // check to see if the active collector supports Countdown...if not, and Countdown mode is on, turn it off.
            if (ActivePlotCollector.SupportsCountdown == false)
            {
                if (cycleButtonData.InCountdownMode)
                {
                    cycleButtonData.InCountdownMode = false;
                    _settings.SaveCountdownCycleData(cycleButtonData);
                }
            }
        }

        UpdateCycleButton();
    }

    /// <summary>
    /// The lock is placed before the awaited Show, so cycling is blocked while the warning is up;
    /// HideCollectionHaltedMessage releases it.
    /// </summary>
    private async Task ShowCollectionHaltedMessage()
    {
        _haltedNotification = new UserNotification(
            ActivePlotCollector.CollectionHaltedMessage,
            Resource.CollectionHaltedCaption,
            NotificationSeverity.Warning) { Processing = true };

        CycleButtonStateMachine?.PlaceCycleLock(CollectionHaltedToken);
        await _haltedNotification.Show();
    }

    /// <summary>
    /// Builds the overwrite warning and offers Change Location, which runs the Relocate button
    /// through ShowRelocateLightboxCommand.
    /// </summary>
    private async Task ShowOverwriteDataMessage(PlotKey plot)
    {
        // prepare the message
        string message = null;

        // for Range/Row, see if they have a RangeRow identifier value...
        if (_mapStorageAccess.MapContext.MapType == MapType.FourRow)
        {
            // On four-row maps the plot's "RangeRow" identifier is read. A value like "12,4" gives
            // "12" and "4", joined with the current culture's list separator.
            IdentifierData data = await _mapStorageAccess.CachedStorage.GetIdentifierData(new IdentifierDataKey("RangeRow", plot));
            var values = data?.Value?.ToString()?.Split(',') ?? Array.Empty<string>();
            if (values.Length >= 2)
            {
                // return it as a point
                var idatapoint = values[0] + CultureInfo.CurrentCulture.TextInfo.ListSeparator + values[1];
                message = string.Format(CultureInfo.CurrentCulture, Resource.HarvestViewModel_DisplayOverwriteMessage_Plot__0__has_data___If_you_cycle__it_will_be_overwritten_, idatapoint);
            }
        }

        // if no message yet, use the standard location
        if (string.IsNullOrWhiteSpace(message))
        {
            // use the 'display' location with the custom messa
            PlotPosition pos = _mapStorageAccess.PlotDisplayConverter.CalculateDisplayPosition(new PlotPosition(plot.PlotRange, plot.PlotRow));
            // Used when there is no usable identifier, meaning fewer than two comma parts or
            // another map type. The stored range and row are turned into display coordinates
            // first.
            message = string.Format(CultureInfo.CurrentCulture, Resource.HarvestViewModel_DisplayOverwriteMessage_Plot__0__1__2__has_data__If_you_cycle__it_will_be_overwritten_, pos.Range, CultureInfo.CurrentCulture.TextInfo.ListSeparator, pos.Row);
        }

        // show the user
        await UserNotification.ShowWarning(
            message,
            Resource.HarvestViewModel_DisplayOverwriteMessage_Warning___Plot_contains_Data,
            NotificationAction.NoOp(Resource.MessageButton_Ok),
            ShowRelocateLightboxCommand.ToNotificationAction(Resource.HarvestViewModel_DisplayOverwriteMessage_Change_Location));
    }

    [RelayCommand]
    private Task ShowRelocateLightbox()
    {
        // Does nothing if no button named "Relocate" exists or it has no command.
        return Buttons.FirstOrDefault(button => button.Name.Equals("Relocate"))?.Command?.ExecuteAsync() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Fixed style gives Right or Left from InRightPosition and closes any floating window; the
    /// handlers are detached first so closing does not dock. Otherwise the placement is Floating
    /// and the window is made once. A hidden state machine then overrides either to None, but an
    /// open floating window stays.
    /// </summary>
    private void UpdateCycleButton()
    {
        CountdownCycleData cycleButtonData = _settings.CountdownCycleData;
        if (cycleButtonData == null)
        {
            Logger.LogError("Failed to find CountdownCycleData for the cycle button");
            CycleButtonLocation = CycleButtonPosition.None;
            return;
        }

        if (_pluginAccessor.Plugins.NavigationServices.NavigationOrder == NavigationOrder.NoteTaking)
        {
            CycleButtonLocation = CycleButtonPosition.None;
            return;
        }

        if (cycleButtonData.IsFixedStyle)
        {
            CycleButtonLocation = cycleButtonData.InRightPosition ? CycleButtonPosition.Right : CycleButtonPosition.Left;

            if (FloatingButton != null)
            {
                FloatingButton.Closed -= WhenFloatingButtonCloses;
                FloatingButton.IsVisibleChanged -= WhenFloatingButtonVisibilityChanged;
                FloatingButton.Close();
                FloatingButton = null;
            }
        }
        else
        {
            CycleButtonLocation = CycleButtonPosition.Floating;

            // If we don't have a float window, create one
            if (FloatingButton == null)
            {
                FloatingButton = (IWindowView)_viewFactory.GetViewForViewModel<FloatingCycleButtonViewModel>();
                FloatingButton.BindViewModel(_floatingViewModel.Value);
                FloatingButton.Closed += WhenFloatingButtonCloses;
                FloatingButton.IsVisibleChanged += WhenFloatingButtonVisibilityChanged;
                FloatingButton.Show();
            }
        }

        // Always hide the cycle button if it's marked invisible.
        if (CycleButtonStateMachine?.IsVisible != true)
        {
            CycleButtonLocation = CycleButtonPosition.None;
        }
    }

    /// <summary>
    /// A requery from any proxy re-evaluates CanExecute on every proxy's click command.
    /// </summary>
    private void WhenButtonProxyRequerySuggested(object? sender, EventArgs eventArgs)
    {
        _buttons.ForEach(b => b.ClickCommand.InvalidateCanExecute());
    }

    /// <summary>
    /// Resuming hides the warning and releases the lock; halting shows the warning without awaiting
    /// it.
    /// </summary>
    private void WhenCollectionHaltedChanges(object? sender, EventArgs e)
    {
        if (_pluginAccessor == null || ActivePlotCollector is null)
        {
            return;
        }

        if (!ActivePlotCollector.IsCollectionHalted)
        {
            HideCollectionHaltedMessage();
            return;
        }

        ShowCollectionHaltedMessage().SafeFireAndForget();
    }

    /// <summary>
    /// Acts only when the piece really changed. If free space is at or below the minimum, an error
    /// is shown without being awaited. The data check still runs through HandleAsync, so the event
    /// raiser can await it.
    /// </summary>
    private async void WhenCollectorPieceChanges(object? sender, CurrentCollectorPieceChangedEventArgs e)
    {
        if (!Equals(e.Previous, e.Current))
        {
            // Check if the drive space is too low...
            long checkAmt = LowDiskSpaceSettingsViewModel.GetMinimumFreeDiskSpaceBytes(_settings);
            if (StorageHelper.GetAvailableFreeSpace() <= checkAmt)
            {
                string bytesReadable = StorageHelper.GetBytesReadable(checkAmt);

                // notify and stop...
                UserNotification.ShowError(
                    string.Format(Resource.HardDriveDangerouslyFullExitHarvest__0__, bytesReadable),
                    Resource.LowDiskSpace).SafeFireAndForget();
            }

            // Passing the check through HandleAsync lets the raiser of the event await the
            // previous-data check, even though this handler is async void.
            await e.HandleAsync(async () => await CheckForPreviouslyCollectedHarvestData());
        }
    }

    private void WhenCountdownCycleDataChanges(object? sender, EventArgs e)
    {
        UpdateCycleButton();
    }

    private void WhenCycleButtonPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ICycleButtonStateMachine.IsVisible) or nameof(ICycleButtonStateMachine.IsStartVisible))
        {
            UpdateCycleButton();
        }
    }

    /// <summary>
    /// FloatingButton is null after DockCycleButton or UpdateCycleButton has let go of the window,
    /// so a late Closed event does nothing.
    /// </summary>
    private void WhenFloatingButtonCloses(object? sender, EventArgs e)
    {
        if (FloatingButton == null)
        {
            return;
        }

        // Dock it when user closes the floater
        DockCycleButton();
    }

    /// <summary>
    /// Docks only when the window becomes hidden; a change to visible is ignored.
    /// </summary>
    private void WhenFloatingButtonVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (FloatingButton == null || FloatingButton.IsVisible)
        {
            return;
        }

        // Dock it when their visibility changes from the Floating Cycle Command
        DockCycleButton();
    }

    /// <summary>
    /// With random navigation enabled, the user can continue through RandomHarvestContinueCommand
    /// or end harvest; otherwise only the notice is shown.
    /// </summary>
    private async void WhenNavigationPathCompletes(object? sender, AsyncEventArgs e)
    {
        await e.HandleAsync(async () =>
        {
            var isRandom = await _mapStorageAccess.IsRandomNavigationEnabled();

            if (isRandom)
            {
                UserNotificationPost.SendSuccess(
                    Resource.HarvestViewModel_NavigatorNavigationPathCompleted_The_navigator_has_reached_the_end_of_the_navigation_pattern_,
                    Resource.HarvestViewModel_NavigatorNavigationPathCompleted_Navigation_Pattern_Completed,
                    RandomHarvestContinueCommand.ToNotificationAction(Resource.MessageButton_Continue),
                    NotificationAction.NoOp(Resource.HarvestViewModel_WhenNavigationPathCompletes_End_Harvest));
            }
            else
            {
                UserNotificationPost.SendSuccess(
                    Resource.HarvestViewModel_NavigatorNavigationPathCompleted_The_navigator_has_reached_the_end_of_the_navigation_pattern_,
                    Resource.HarvestViewModel_NavigatorNavigationPathCompleted_Navigation_Pattern_Completed);
            }
        });
    }


    /// <summary>
    /// Uses the recommended threshold and gives a warning toast. The collector-piece check uses the
    /// minimum threshold and gives an error.
    /// </summary>
    private void WhenRowCompletes(object? sender, EventArgs e)
    {
        // Warn if the drive space is low...
        var checkAmt = LowDiskSpaceSettingsViewModel.GetRecommendedFreeDiskSpaceBytes(_settings);
        if (StorageHelper.GetAvailableFreeSpace() <= checkAmt)
        {
            var bytesReadable = StorageHelper.GetBytesReadable(checkAmt);
            ToastNotificationPost.SendWarning(
                string.Format(Resource.LimitedHardDriveSpace__0__, bytesReadable),
                Resource.LowDiskSpace);
        }
    }

    /// <summary>
    /// The view is fetched before either property is set. The screen and the request then change
    /// together, and the request is told it was handled last.
    /// </summary>
    private async void WhenShowHarvestScreenRequestReceived(object? sender, ShowHarvestScreenEventArgs e)
    {
        await e.HandleAsync(async () =>
        {
            IView? screen = await e.HarvestScreenRequest.GetScreen();
            CurrentScreen = screen;
            CurrentScreenRequest = e.HarvestScreenRequest;
            e.HarvestScreenRequest.HandleRequest(this);
        });
    }

    /// <summary>
    /// There are three choices. Exit harvest cancels the shutdown and returns to the main menu.
    /// Closing the application is a no-op, so the shutdown proceeds. Cancel only cancels the
    /// shutdown.
    /// </summary>
    private async void WhenShutdownMessageReceived(object recipient, ShutdownPendingMessage message)
    {
        var viewModel = this;
        if (message is null)
        {
            return;
        }

        await message.HandleAsync(async () =>
        {
            BlockingUserNotification notification = await BlockingUserNotification.Show(
                Resource.MainWindow_CloseWindowExecuted_What_would_you_like_to_do_,
                Resource.MainWindow_CloseWindowExecuted_Confirm_Exit,
                NotificationSeverity.Error,
                NotificationPriority.Normal,
                NotificationAction.ForAction(() =>
                {
                    message.Cancel = true;
                    viewModel
                        .ReturnToMainMenu()
                        .SafeFireAndForget();
                }, string.Format(Resource.ExitHarvestButtonFormat, ELBELIA.Alta.Plugins.PluginAccessorExtensions.GetDataCollectionName(viewModel._pluginAccessor)), true),
                NotificationAction.NoOp(Resource.MainWindow_CloseWindowExecuted_Close_Mirus),
                NotificationAction.ForAction(() =>
                {
                    message.Cancel = true;
                }, CommonResources.Cancel, true));
            await notification;
        });
    }

    //DYN-2705 use the 'Start' event here rather than 'WhenRequeryCanExecute', to reliably re-position the data entry to the active plot
    private void WhenStartButtonIsClicked(object sender, EventArgs e)
    {
        // A hidden state machine may need the placement recomputed, which sets CycleButtonLocation
        // to None.
        if (!CycleButtonStateMachine.IsVisible)
        {
            UpdateCycleButton();
        }

        // Each Start re-checks the next plots for existing data, and the check is not awaited.
        CheckForPreviouslyCollectedHarvestData().SafeFireAndForget();
    }
}
