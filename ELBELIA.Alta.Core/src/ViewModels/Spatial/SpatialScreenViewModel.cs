/*
 * A view model for one spatial map screen, which can be the main view or one of the quadrants. It
 * loads the map bounds, picks an attribute to display and resolves a spatial provider that draws
 * it, caching the providers the screen services return. Plot selection is checked against the
 * bounds and forwarded to the navigator. Navigator and note-editor events feed back into the
 * selected plot and into redraw requests. The chosen attribute and zoom level are persisted per
 * view location, so `ChangeSpatialViewLocation` must run before the saved values can be loaded or
 * written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.NoteTaking;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using DorneBex.Core;
using DorneBex.Mvvm;
using DynamicData;
using System.Diagnostics.CodeAnalysis;
using ELBELIA.Alta.Gnss;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace ELBELIA.Alta.ViewModels.Spatial
{
    [Injectable(InjectAs.Transient)]
    public partial class SpatialScreenViewModel : SubNavigationScreenViewModel<SpatialMessage>,
        IDataErrorInfo, IQuadScreen, ISpatialScreenViewModel, IScreenChangeMessageDefaultProvider
    {
        /// <summary>
        /// The provider that draws the current attribute. The generated setter's changing and
        /// changed hooks at the end of the class move the `MapInvalidated` handler and requery the
        /// commands.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(SpatialProviderCaption))]
        private ISpatialProvider _spatialProvider;
        private IAsyncDispatcher _dispatcher;
        private readonly ILoggerFactory _loggerFactory;
        private readonly INavigator _navigator;
        private readonly INoteTakingNavigator _noteTakingNavigator;
        private readonly ISpatialScreenServices _spatialScreenServices;
        private readonly IMapStorageAccess _storageAccess;
        /// <summary>
        /// One provider per attribute, as returned by the screen services, so that switching back
        /// reuses the same instance. The grid fallback is never stored here and is disposed on its
        /// own in `Dispose`.
        /// </summary>
        private readonly Dictionary<SpatialAttribute, ISpatialProvider> _providerCache = new();
        private readonly IPlotCollectorPluginFacade _plotCollectorsFacade;
        private readonly ISettings _settings;
        /// <summary>
        /// Set on each appearance from the facade's active collector. Its start and completion
        /// events toggle `IsPlotSelectable` while a plot is being collected.
        /// </summary>
        private IPlotCollector _plotCollector;
        private bool _randomNavigationEnabled;
        private int _range;
        private int _row;
        private SpatialAttributeViewModel _selectedAttribute;
        private SubMapContext _subMapContext;
        private double _zoomValue;
        private PlotPosition _selectedPlot;
        private SpatialViewLocation? _spatialViewLocation;

        [ObservableProperty] private IList<SpatialAttributeViewModel> _attributes;
        /// <summary>
        /// Shared fallback provider. It is created the first time the services return no provider
        /// for an attribute, then retargeted by setting its `CurrentAttribute`.
        /// </summary>
        private GridSpatial _gridSpatial;
        [ObservableProperty] private bool _isPlotSelectable;
        private MapInfo _mapInfo;
        [ObservableProperty] private MapSize _mapSize;
        [ObservableProperty] private int _maxRange;
        [ObservableProperty] private int _maxRow;
        [ObservableProperty] private int _minRange;
        [ObservableProperty] private int _minRow;
        [ObservableProperty] private int _rangeChangeMagnitude;
        [ObservableProperty] private bool _rangeHasError;
        [ObservableProperty] private int _rowChangeMagnitude;
        [ObservableProperty] private bool _rowHasError;
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ShowLegendCommand))]
        private bool _showingLegend;

        public SpatialScreenViewModel(
            IMapStorageAccess storageAccess,
            IPlotCollectorPluginFacade plotCollectorsFacade,
            INavigator navigator,
            INoteTakingNavigator noteTakingNavigator,
            ISpatialScreenServices spatialScreenServices,
            IViewFactory viewFactory,
            IViewModelLocator locator,
            ISettings settings,
            IAsyncDispatcher dispatcher,
            ILoggerFactory loggerFactory) : base(MakeTokenUnique("spatial"), viewFactory, locator, loggerFactory)
        {
            // The logger factory is the only dependency not null-checked here; it is also passed
            // to the base constructor.
            _storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
            _plotCollectorsFacade = plotCollectorsFacade ?? throw new ArgumentNullException(nameof(plotCollectorsFacade));
            _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
            _noteTakingNavigator = noteTakingNavigator ?? throw new ArgumentNullException(nameof(noteTakingNavigator));
            _spatialScreenServices = spatialScreenServices ?? throw new ArgumentNullException(nameof(spatialScreenServices));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _loggerFactory = loggerFactory;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public SpatialViewLocation? SpatialViewLocation
        {
            get => _spatialViewLocation;
            private set
            {
                // The legend, selector and settings commands all depend on the location (the
                // legend and selector skip `Main`), so they are requeried only when the value
                // actually changes.
                if (SetProperty(ref _spatialViewLocation, value))
                {
                    ShowLegendCommand?.InvalidateCanExecute();
                    ShowSpatialAttributeSelectorCommand?.InvalidateCanExecute();
                    ShowSpatialSettingsCommand?.InvalidateCanExecute();
                }
            }
        }

        /// <summary>
        /// Until the view reports its real range through `OnZoomRangeChanged`, zoom is clamped to
        /// 0..15.
        /// </summary>
        public double ZoomMax { get; private set; } = 15D;

        public PlotPosition SelectedPlot
        {
            get => _selectedPlot;
            private set
            {
                // `UserSelectedPlot` mirrors `SelectedPlot`, so bindings to it need their own
                // notification.
                if (SetProperty(ref _selectedPlot, value))
                {
                    OnPropertyChanged(nameof(UserSelectedPlot));
                }
            }
        }

        public int Range
        {
            get => _range;
            private set
            {
                // An out-of-bounds value leaves `Range` unchanged and only raises the error flag,
                // which this setter never clears. For example, with bounds 3..12, assigning 13
                // keeps the old range and sets `RangeHasError`; `SelectPlot` resets the flag
                // before each assignment.
                if (value > MaxRange || value < MinRange)
                {
                    RangeHasError = true;
                    return;
                }

                SetProperty(ref _range, value);
            }
        }

        public string SpatialProviderCaption => (SpatialProvider as ICaptionedSpatialProvider)?.GetCaption();

        public int Row
        {
            get => _row;
            private set
            {
                // Same rule as `Range`: out-of-bounds rows keep the previous value and set
                // `RowHasError`.
                if (value > MaxRow || value < MinRow)
                {
                    RowHasError = true;
                    return;
                }
                SetProperty(ref _row, value);
            }
        }

        public PlotPosition UserSelectedPlot => SelectedPlot;

        public double ZoomMin { get; private set; }

        public double ZoomValue
        {
            get => _zoomValue;
            set
            {
                // The value is clamped before comparison, so a request beyond the bounds that
                // clamps to the current value causes no save and no requery. The save runs
                // fire-and-forget, and its errors are logged inside `SaveCurrentZoomValue`.
                if (SetProperty(ref _zoomValue, Math.Clamp(value, ZoomMin, ZoomMax)))
                {
                    SaveCurrentZoomValue(_zoomValue).SafeFireAndForget();

                    ZoomInCommand.InvalidateCanExecute();
                    ZoomOutCommand.InvalidateCanExecute();
                }
            }
        }

        public string Error { get; private set; }

        /// <summary>
        /// The `IDataErrorInfo` indexer reports no error for any column and resets `Error` to empty
        /// on each query.
        /// </summary>
        public string this[string columnName] => Error = string.Empty;

        public IScreenChangeMessage CreateScreenMessage() => new SpatialMessage(this);

        public SpatialAttributeViewModel SelectedAttribute => _selectedAttribute;

        [RelayCommand]
        public async Task ChangeSelectedAttribute(SpatialAttributeViewModel attribute)
        {
            try
            {
                // Reselecting the attribute that is already selected only persists it again and
                // skips the provider refresh. With `null` passed while nothing is selected, this
                // branch is also taken, and the save then returns early.
                if (_selectedAttribute == attribute && (attribute?.IsSelected ?? true) == true)
                {
                    await SaveSelectedAttribute();
                    return;
                }

                if (_selectedAttribute != null)
                {
                    _selectedAttribute.IsSelected = false;
                }

                // `SetProperty` raises its change under the caller's member name here, not
                // `SelectedAttribute`, which is why the finally block raises `SelectedAttribute`
                // explicitly, even when saving or invalidation throws.
                SetProperty(ref _selectedAttribute, attribute);

                if (_selectedAttribute != null)
                {
                    _selectedAttribute.IsSelected = true;
                }

                await SaveSelectedAttribute();
                // Resolves and assigns the provider for the newly selected attribute.
                await InvalidateAll();
            }
            finally
            {
                OnPropertyChanged(nameof(SelectedAttribute));
            }
        }

        /// <summary>
        /// Refreshes the displayed provider from the current `SelectedAttribute`.
        /// </summary>
        public Task InvalidateAll()
        {
            return InvalidateSpatialProvider();
        }

        [RelayCommand]
        private Task SelectPlot(PlotSelectedEventArgs args) => SelectPlot(args.PlotPosition);

        public async Task SelectPlot(PlotPosition plotPosition)
        {
            // A `null` position skips validation and clears the selection. A non-null one is first
            // pushed through `Range`/`Row` with the error flags reset, so the view can show which
            // coordinate is out of bounds before the method bails out.
            if (plotPosition != null)
            {
                RangeHasError = false;
                Range = plotPosition.Range;
                RowHasError = false;
                Row = plotPosition.Row;

                // Out-of-bounds plots stop here, so `SelectedPlot`, the event and the navigator
                // are left untouched.
                if (plotPosition.Range < MinRange || plotPosition.Range > MaxRange)
                    return;
                if (plotPosition.Row < MinRow || plotPosition.Row > MaxRow)
                    return;
            }

            var previous = SelectedPlot;
            SelectedPlot = plotPosition;

            // Listeners are awaited before any navigation, and they also receive the previous
            // plot.
            await NotifySelectedPlotChanged(previous, plotPosition);

            // Moves the navigator only when selection is allowed and the plot differs from where
            // the navigator already is.
            if (IsPlotSelectable && _navigator.CurrentObserverPlot != SelectedPlot)
            {
                var isRandomNavigationEnabled = await ReservedSettings.IsRandomNavigationEnabled(_storageAccess);
                // While the active collector is cycling under random navigation, relocation is
                // refused. The warning appears only when the selection actually changed, although
                // `SelectedPlot` has already been updated.
                if (isRandomNavigationEnabled && _plotCollector != null && _plotCollector.IsCycling)
                {
                    if (SelectedPlot != previous)
                    {
                        ToastNotificationPost.SendWarning(Properties.Resource.CannotRelocateWarning, Properties.Resource.DeviceIsCycling);
                    }
                    return;
                }

                await _navigator.MoveToAnyLocation(SelectedPlot);
                // In harvest order with several observers, the navigator is stepped back until
                // observer 1 is current. For example, landing on observer 3 takes two
                // `MoveToPreviousLocation` calls.
                if (_navigator is { NavigationOrder: NavigationOrder.Harvest, NumberOfObservers: > 1 })
                {
                    while (_navigator.CurrentObserver > 1)
                    {
                        await _navigator.MoveToPreviousLocation();
                    }
                }
            }
        }

        [RelayCommand(CanExecute = nameof(CanZoomOut))]
        public void ZoomOut()
        {
            // Small zooms step down linearly and larger ones geometrically, with the setter
            // clamping at `ZoomMin`. For example, 0.4 becomes 0.3, and 4 becomes 3.
            if (ZoomValue < 0.5)
                ZoomValue -= .1;
            else
                ZoomValue *= .75;
        }

        public bool CanZoomOut()
        {
            return ZoomValue > ZoomMin;
        }

        public override async Task OnAppeared(SpatialMessage message)
        {
            // `Initialize` runs on every appearance, and the plot collector and random-navigation
            // flag are read again after it.
            await base.OnAppeared(message);

            await Initialize(_storageAccess.MapContext.SubMapContext);
            _plotCollector = _plotCollectorsFacade.ActivePlotCollectorInterface;
            var random = await ReservedSettings.IsRandomNavigationEnabled(_storageAccess);
            // Selection is allowed under random navigation, or whenever the navigator's order is
            // not a defined enum value.
            IsPlotSelectable = _randomNavigationEnabled = random;
            if (!Enum.IsDefined(_navigator.NavigationOrder))
            {
                IsPlotSelectable = true;
            }

            // Collector events are hooked only when they can matter: selection is allowed, a
            // collector exists and the order is defined. `PlotStarted` then blocks selection until
            // `PlotCompleted`.
            if (IsPlotSelectable && _plotCollector != null && Enum.IsDefined(_navigator.NavigationOrder))
            {
                _plotCollector.PlotStarted += ActivePlotCollectorOnPlotStarted;
                _plotCollector.PlotCompleted += ActivePlotCollectorOnPlotCompleted;
            }
        }

        public event EventHandler<SelectedPlotChangedEventArgs> SelectedPlotChanged;

        protected bool CanZoomIn() => ZoomValue < ZoomMax;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Detaches every handler attached during initialization and location changes, then
            // disposes the providers this screen owns.
            _noteTakingNavigator.CurrentEditorChanged -= OnCurrentNotesEditorChanged;

            if (_plotCollector != null)
            {
                _plotCollector.PlotStarted -= ActivePlotCollectorOnPlotStarted;
                _plotCollector.PlotCompleted -= ActivePlotCollectorOnPlotCompleted;
            }

            // Cached providers lose this screen's property handler before being disposed, so a
            // late notification cannot reach a disposed view model.
            _providerCache.Values.ForEach(provider =>
            {
                if(provider is INotifyPropertyChanged notifyPropertyChanged)
                {
                    notifyPropertyChanged.PropertyChanged -= WhenSpatialProviderPropertyChanges;
                }

                provider.Dispose();
            });

            if (_gridSpatial != null)
            {
                _gridSpatial.PropertyChanged -= WhenSpatialProviderPropertyChanges;
                _gridSpatial.Dispose();
                _gridSpatial = null;
            }

            if(_navigator != null)
            {
                _navigator.PlotChanged -= OnNavigatorPlotChanged;
            }

            _spatialScreenServices.Dispose();
        }


        [RelayCommand(CanExecute = nameof(CanZoomIn))]
        protected void ZoomIn()
        {
            // Mirror of `ZoomOut`: below 1 add 0.1, otherwise multiply by 1.25. For example, 0.9
            // becomes 1.0, and 4 becomes 5, clamped at `ZoomMax`.
            if (ZoomValue < 1)
                ZoomValue += .1;
            else
                ZoomValue *= 1.25;
        }

        private void ActivePlotCollectorOnPlotCompleted(object sender, CollectionEventArgs collectionEventArgs)
        {
            IsPlotSelectable = true;
        }

        private void ActivePlotCollectorOnPlotStarted(object sender, CollectionEventArgs collectionEventArgs)
        {
            IsPlotSelectable = false;
        }

        private bool CanShowLegend()
        {
            // Disabled while the legend dialog is open, because `ShowingLegend` is set after it
            // shows and cleared after it hides.
            return SpatialProvider?.Legend != null && !ShowingLegend;
        }

        private bool CanShowSpatialSettings()
        {
            return SpatialProvider?.Settings != null;
        }

        /// <summary>
        /// The order matters. Bounds are loaded before `SelectPlot` so the navigator's current plot
        /// can be validated, and attributes are loaded before one is chosen.
        /// </summary>
        private async Task Initialize(SubMapContext subMapContext)
        {
            await InitializeMapInfo(subMapContext);

            await LoadSavedZoomValue();

            _noteTakingNavigator.CurrentEditorChanged += OnCurrentNotesEditorChanged;
            // Preselects the navigator's current plot when it has one and at least one observer.
            // This also moves the navigator if selection is enabled from an earlier appearance.
            if (_navigator is { CurrentObserverPlot: not null, NumberOfObservers: > 0 })
            {
                await SelectPlot(new PlotSelectedEventArgs(_navigator.CurrentObserverPlot));
            }

            await InitializeSpatialServices();

            // Prefers the statistic named `RangeRow`, otherwise the first attribute. With an empty
            // list, `null` is passed and the provider ends up cleared.
            await ChangeSelectedAttribute(Attributes.FirstOrDefault(item =>
                                              item is { SpatialAttributeType: SpatialAttributeType.Statistic, Name: "RangeRow" }) ??
                                          Attributes.FirstOrDefault());

            // A second pass after `ChangeSelectedAttribute` resolves to the cached provider or the
            // shared grid again, so the displayed provider does not change.
            await InvalidateAll();
        }

        private async Task InitializeMapInfo(SubMapContext subMapContext)
        {
            _mapInfo = await _storageAccess.CachedStorage.GetMapInfo();
            // With no sub-map, the bounds come from the storage's whole map context.
            MapContext context = (MapContext?)subMapContext ?? _storageAccess.MapContext;

            // Bounds span the ranges deep and rows wide of the map or sub-map from its start,
            // inclusive. For example, start range 3 with 10 ranges deep gives ranges 3..12 and a
            // change magnitude of 5 (integer half).
            MinRange = context.MapBounds.StartPosition.Range;
            MaxRange = context.MapBounds.StartPosition.Range + context.MapSize.RangesDeep - 1;
            RangeChangeMagnitude = context.MapSize.RangesDeep / 2;
            MinRow = context.MapBounds.StartPosition.Row;
            MaxRow = context.MapBounds.StartPosition.Row + context.MapSize.RowsWide - 1;
            RowChangeMagnitude = context.MapSize.RowsWide / 2;
            MapSize = context.MapSize;

            Logger.LogDebug("Map is {Size}", MapSize);
        }

        private async Task InitializeSpatialServices()
        {
            // The services receive this view model before attributes are requested. Their
            // invalidation event reloads the list later.
            _spatialScreenServices.Initialize(this);
            _spatialScreenServices.InvalidateSpatialAttributes += WhenSpatialAttributesInvalidated;
            await LoadSpatialAttributes();
        }

        private async Task InvalidateSpatialProvider()
        {
            Logger.LogDebug("Invalidating Spatial Screen");
            if (_storageAccess == null)
            {
                Logger.LogError("Cannot invalidate spatial view, storage manager is null or map is not loaded");
                return;
            }

            // No attribute means no provider, so the view shows nothing.
            var attribute = SelectedAttribute?.SpatialAttribute;
            if (attribute == null)
            {
                SpatialProvider = null;
                return;
            }
            if (!_providerCache.ContainsKey(SelectedAttribute.SpatialAttribute))
            {
                // Only non-null providers from the services are cached and subscribed. The grid
                // fallback is resolved on each call, so the services get asked again every time
                // such an attribute is shown.
                var provider = await _spatialScreenServices.GetSpatialProvider(attribute);
                if (provider == null)
                {
                    if (_gridSpatial == null)
                    {
                        _gridSpatial = await GridSpatial.Create(_storageAccess, new GridPlotText(_storageAccess),
                            _navigator, _dispatcher, _loggerFactory);
                        _gridSpatial.PropertyChanged += WhenSpatialProviderPropertyChanges;
                    }
                    _gridSpatial.CurrentAttribute = attribute.Attribute;
                    provider = _gridSpatial;
                }
                else
                {
                    if (provider is INotifyPropertyChanged notify)
                    {
                        notify.PropertyChanged += WhenSpatialProviderPropertyChanges;
                    }
                    _providerCache.Add(attribute, provider);
                }

                // Assigning a different provider triggers `OnSpatialProviderChanged`, which calls
                // this method again. That pass resolves to the same provider, and since the
                // generated setter only notifies on a new value, the chain stops there.
                SpatialProvider = provider;
            }
            else
            {
                SpatialProvider = _providerCache[attribute];
            }
        }

        private void WhenSpatialProviderPropertyChanges(object sender, PropertyChangedEventArgs e)
        {
            // Provider property changes only affect whether the settings or legend commands can
            // run.
            switch (e.PropertyName)
            {
                case nameof(ISpatialProvider.Settings):
                    ShowSpatialSettingsCommand.InvalidateCanExecute();
                    break;
                case nameof(ISpatialProvider.Legend):
                    ShowLegendCommand.InvalidateCanExecute();
                    break;
            }
        }

        private async Task LoadSavedTraitOrId(SpatialViewLocation? spatialViewLocation)
        {
            // check the api settings for current quad settings
            var spatialAttributeFromApiView = await _storageAccess.CachedStorage.GetSetting("SpatialQuad_" + spatialViewLocation, obj => obj);
            if (spatialAttributeFromApiView != null && Attributes != null)
            {
                // A stored value that names no attribute in the current list falls through to the
                // next source.
                if (await SelectAttribute(spatialAttributeFromApiView))
                    return;
            }

            var screenSettings = _settings.SpatialScreenSettings;
            // check for fallback settings
            if (spatialViewLocation.HasValue && await (spatialViewLocation.Value switch
            {
                ELBELIA.Alta.ViewModels.SpatialViewLocation.FirstQuadrant => SelectAttribute(screenSettings.Quad1SpatialAttribute),
                ELBELIA.Alta.ViewModels.SpatialViewLocation.SecondQuadrant => SelectAttribute(screenSettings.Quad2SpatialAttribute),
                ELBELIA.Alta.ViewModels.SpatialViewLocation.ThirdQuadrant => SelectAttribute(screenSettings.Quad3SpatialAttribute),
                ELBELIA.Alta.ViewModels.SpatialViewLocation.FourthQuadrant => SelectAttribute(screenSettings.Quad4SpatialAttribute),
                ELBELIA.Alta.ViewModels.SpatialViewLocation.Main=>SelectAttribute(screenSettings.MainSpatialAttribute),
                _ => Task.FromResult(false)
            }))
            {
                return;
            }

            // lastly fallback to an id (preferably Range/Row)
            await SelectAttribute("Id__" + ReservedIdentifiers.RangeRowIdentifier.Name);
        }

        private async Task LoadSavedZoomValue()
        {
            // With no location, zoom resets to 5 without loading or saving.
            if(!SpatialViewLocation.HasValue)
            {
                ZoomValue = 5;
                return;
            }

            // The stored text is parsed with invariant culture to match how it is written. Missing
            // or blank values give 5, for example under the key `SpatialQuad_Main_ZoomLevel__`.
            // Assigning through `ZoomValue` clamps the result and writes it back when it changes.
            ZoomValue = await _storageAccess.CachedStorage.GetSetting("SpatialQuad_" + SpatialViewLocation + "_ZoomLevel__", obj => string.IsNullOrWhiteSpace(obj) is false ? Convert.ToDouble(obj, CultureInfo.InvariantCulture) : default(double?)) ?? 5;
        }

        private async Task LoadSpatialAttributes()
        {
            // The new list replaces the old one. `OnAttributesChanging`/`OnAttributesChanged` move
            // the `RequestSelect` handlers to the new items.
            var attributes = await _spatialScreenServices.GetSpatialAttributes();

            Attributes = attributes.Select(attribute => new SpatialAttributeViewModel(attribute)).ToList();
        }

        /// <summary>
        /// Awaits the subscribers through `InvokeAsync`, letting `SelectPlot` continue only after
        /// they have handled the change.
        /// </summary>
        private async ValueTask NotifySelectedPlotChanged(PlotPosition previous, PlotPosition selectedPlot)
            => await SelectedPlotChanged.InvokeAsync(this, new SelectedPlotChangedEventArgs(previous, selectedPlot));

        private void OnCurrentNotesEditorChanged(object sender, CurrentEditorChangedEventArgs e)
        {
            // Only locations outside this list, such as the first and second quadrants, follow the
            // note editor's plot.
            if (SpatialViewLocation is null
                or ELBELIA.Alta.ViewModels.SpatialViewLocation.ThirdQuadrant
                or ELBELIA.Alta.ViewModels.SpatialViewLocation.FourthQuadrant
                or ELBELIA.Alta.ViewModels.SpatialViewLocation.Main)
                return;

            if (e.Current != null)
            {
                // Sets `SelectedPlot` directly rather than through `SelectPlot`, so the navigator
                // is not moved and `SelectedPlotChanged` is not raised. `IsPlotSelectable` reads
                // false during the update and is then restored to its prior value.
                var isPlotSelectable = IsPlotSelectable;
                IsPlotSelectable = false;
                SelectedPlot = e.Current.ViewModel.Plot;
                IsPlotSelectable = isPlotSelectable;
            }
        }

        /// <summary>
        /// Provider captions can change when its map is redrawn.
        /// </summary>
        private void OnMapInvalidated(object sender, SpatialMapInvalidatedEventArgs e)
        {
            OnPropertyChanged(nameof(SpatialProviderCaption));
        }

        private void OnNavigatorPlotChanged(object sender, PlotChangedEventArgs e)
        {
            if(e != null && e.CurrentObserverPlot != null)
            {
                // The `Observations` view keeps its own selection and ignores navigator moves.
                if (SpatialViewLocation == ELBELIA.Alta.ViewModels.SpatialViewLocation.Observations)
                {
                    return;
                }

                SelectedPlot = e.CurrentObserverPlot;
                // A location change redraws the whole map. Otherwise only the plots whose state
                // may have changed are redrawn.
                if (e.IsLocationChange)
                {
                    SpatialProvider?.NotifyMapInvalidated();
                }
                else
                {

                    var plots = new List<PlotKey>();
                    // The collected plots are the preceding plots for each observer, the
                    // collectors of the current and next pieces, and the selected plot. Duplicates
                    // are removed before the provider is notified.
                    plots.AddRange(_navigator.GetPreviousList(e.CurrentObserverPlot, _navigator.NumberOfObservers).Select(p => new PlotKey(p)));

                    plots.AddRange(_navigator.CurrentCollectorPiece.Collectors.Select(p => new PlotKey(p)));
                    var nextPiece = _navigator.PeekNextCollectorPiece();

                    if (nextPiece != null)
                    {
                        plots.AddRange(nextPiece.Collectors.Select(p => new PlotKey(p)));
                    }

                    if(SelectedPlot != null) 
                    {
                        plots.Add(new PlotKey(SelectedPlot));
                    }

                    SpatialProvider?.NotifyPlotsInvalidated(plots.Distinct().ToArray());
                }
            }
        }

        /// <summary>
        /// Raised when a listed attribute asks to be selected. `HandleAsync` wraps the async
        /// selection for the event's caller.
        /// </summary>
        private async void OnRequestSelected(object sender, AsyncEventArgs e)
        {
            if (sender is SpatialAttributeViewModel vm)
            {
                await e.HandleAsync(async () => { await ChangeSelectedAttribute(vm); });
            }
        }

        /// <summary>
        /// Switching to `null` records it but loads nothing and leaves the navigator subscription
        /// as it was.
        /// </summary>
        public async Task ChangeSpatialViewLocation(SpatialViewLocation? location)
        {
            SpatialViewLocation = location;
            if (location != null)
            {
                // The attribute is chosen before zoom is loaded, and saving the chosen attribute
                // writes under the new location's key.
                await LoadSavedTraitOrId(location);
                await LoadSavedZoomValue();
                // Removing before adding keeps exactly one handler, however many times the
                // location changes.
                _navigator.PlotChanged -= OnNavigatorPlotChanged;
                _navigator.PlotChanged += OnNavigatorPlotChanged;
            }
        }

        [RelayCommand]
        private void OnZoomRangeChanged(ZoomRangeChangedEventArgs obj)
        {
            // Bounds are compared with an epsilon, so only a real change of either end requeries
            // the zoom commands.
            var minChanged = Math.Abs(obj.NewMin - ZoomMin) > double.Epsilon;
            var maxChanged = Math.Abs(obj.NewMax - ZoomMax) > double.Epsilon;
            ZoomMin = obj.NewMin;
            ZoomMax = obj.NewMax;
            // Re-clamps the current zoom into the new range, which also saves it when the clamp
            // moves it.
            ZoomValue = Math.Clamp(ZoomValue, ZoomMin, ZoomMax);

            if (minChanged || maxChanged)
            {
                ZoomInCommand.InvalidateCanExecute();
                ZoomOutCommand.InvalidateCanExecute();
            }
        }
        private async Task SaveCurrentZoomValue(double zoomValue)
        {
            // No location means no key to save under.
            if (SpatialViewLocation == null)
            {
                return;
            }

            // Called fire-and-forget from the `ZoomValue` setter, so failures are logged here
            // instead of propagating.
            try
            {
                await _storageAccess.Storage.SaveSetting("SpatialQuad_" + SpatialViewLocation + "_ZoomLevel__", zoomValue.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "An error occurred while saving zoom level to settings");
            }
        }

        private async Task SaveSelectedAttribute()
        {
            if (SpatialViewLocation == null || SelectedAttribute == null)
            {
                return;
            }

            // Prefixes the name by type so `SelectAttribute` can parse it back. For example, a
            // trait named `Height` is stored as `Trait__Height`, while `Unknown` stores the bare
            // name and undefined types throw.
            var value = SelectedAttribute?.SpatialAttributeType switch
            {
                SpatialAttributeType.Identifier => "Id__",
                SpatialAttributeType.Trait => "Trait__",
                SpatialAttributeType.Statistic => "Statistic__",
                SpatialAttributeType.Unknown => string.Empty,
                _ => throw new ArgumentOutOfRangeException(),
            };

            value += SelectedAttribute.Name;


            if (!string.IsNullOrEmpty(value))
            {
                // The stored value is keyed per location, for example
                // `SpatialQuad_SecondQuadrant`. The four quadrants and `Main` are also mirrored
                // into the application settings used as a fallback.
                await _storageAccess.Storage.SaveSetting("SpatialQuad_" + SpatialViewLocation, value);

                var screenSettings = _settings.SpatialScreenSettings;
                // A `with` copy keeps the other quadrants' attributes and changes only this
                // location's one.
                var newScreenSettings = SpatialViewLocation switch
                {
                    ELBELIA.Alta.ViewModels.SpatialViewLocation.FirstQuadrant => screenSettings with { Quad1SpatialAttribute = value },
                    ELBELIA.Alta.ViewModels.SpatialViewLocation.SecondQuadrant => screenSettings with { Quad2SpatialAttribute = value },
                    ELBELIA.Alta.ViewModels.SpatialViewLocation.ThirdQuadrant => screenSettings with { Quad3SpatialAttribute = value },
                    ELBELIA.Alta.ViewModels.SpatialViewLocation.FourthQuadrant => screenSettings with { Quad4SpatialAttribute = value },
                    ELBELIA.Alta.ViewModels.SpatialViewLocation.Main => screenSettings with { MainSpatialAttribute = value },
                    _ => null
                };
                if (newScreenSettings != null)
                {
                    _settings.SpatialScreenSettings = newScreenSettings;
                    _settings.Save();
                }
            }
        }

        private async Task<bool> SelectAttribute(string attribute)
        {
            if (string.IsNullOrWhiteSpace(attribute) || Attributes == null)
            {
                return false;
            }

            // The prefix is found with `Contains` and the first matching branch wins. The prefix
            // length is then removed from the start. For example, `Statistic__RangeRow` gives type
            // `Statistic` and name `RangeRow`.
            var (attributeType, offset) = attribute switch
            {
                _ when attribute.Contains("Id__") => (SpatialAttributeType.Identifier, "Id__".Length),
                _ when attribute.Contains("Trait__") => (SpatialAttributeType.Trait, "Trait__".Length),
                _ when attribute.Contains("Statistic__") => (SpatialAttributeType.Statistic, "Statistic__".Length),
                _ => (SpatialAttributeType.Unknown, 0)
            };

            var attributeName = attribute;
            if (offset > 0)
            {
                attributeName = attribute.Remove(0, offset);
            }

            // A name with no recognised prefix matches the first attribute of any type with that
            // name. Prefixed names must also match the type.
            var attributeToSelect = attributeType == SpatialAttributeType.Unknown
                ? Attributes.FirstOrDefault(a => a.Name == attributeName)
                : Attributes.FirstOrDefault(b => b.SpatialAttributeType == attributeType && b.Name == attributeName);

            if (attributeToSelect != null)
            {
                await ChangeSelectedAttribute(attributeToSelect);
            }

            // `true` tells `LoadSavedTraitOrId` to stop falling back.
            return attributeToSelect != null;
        }


        [RelayCommand(CanExecute = nameof(CanShowLegend))]
        private Task ShowLegend()
        {
            // The main view never opens the legend dialog, even when the command is enabled.
            if(SpatialViewLocation is ELBELIA.Alta.ViewModels.SpatialViewLocation.Main)
            {
                return Task.CompletedTask;
            }

            var legendMessage = SpatialProvider?.Legend?.CreateScreenMessage();
            if (legendMessage == null)
            {
                return Task.CompletedTask;
            }

            legendMessage.Type = ScreenRequestType.Dialog;
            legendMessage.ViewContext = ViewContextHub.CurrentContext;
            legendMessage.TryTokenize(NavigationToken);
            // The flag is set through the dispatcher after the dialog shows and hides. Through
            // `NotifyCanExecuteChangedFor`, this disables the command while the legend is open.
            legendMessage.AfterShown(_ =>
            {
                _dispatcher.BeginInvoke(() => ShowingLegend = true);
            });
            legendMessage.AfterHidden(_ =>
            {
                _dispatcher.BeginInvoke(() => ShowingLegend = false);
            });
            return legendMessage.Show();
        }

        [RelayCommand]
        private async Task ShowSpatialAttributeSelector()
        {
            // Navigation home happens before the `Main` check, so on the main view the command
            // only returns home.
            await ViewNavigator.NavigateHome();

            if (SpatialViewLocation == ELBELIA.Alta.ViewModels.SpatialViewLocation.Main)
            {
                return;
            }

            var spatialAttributeSelector = SpatialAttributeSelectorViewModel.GetScreenMessage(SelectedAttribute, Attributes);
            var now = DateTime.Now;
            spatialAttributeSelector.Type = ScreenRequestType.Dialog;
            spatialAttributeSelector.ViewContext = ViewContextHub.CurrentContext;
            spatialAttributeSelector.TryTokenize(NavigationToken);
            // The selection is matched by its name alone, without a type prefix, so the first
            // attribute of any type with that name is chosen.
            spatialAttributeSelector.AfterHidden(async m => await SelectAttribute(m.SelectedAttribute.Name));

            await spatialAttributeSelector.Show();
            // The logged time covers the whole `Show` call, including everything it awaits.
            var elapsed = DateTime.Now - now;
            Logger.LogDebug("Time to load spatial attribute selector {Elapsed} ms", elapsed.TotalMilliseconds);
        }

        [RelayCommand(CanExecute = nameof(CanShowSpatialSettings))]
        private Task ShowSpatialSettings()
        {
            var settingsMessage = SpatialProvider?.Settings?.CreateScreenMessage();
            if (settingsMessage == null)
            {
                // The command is enabled only when `Settings` exists, so reaching this branch
                // means the settings object returned no message.
                Logger.LogWarning("Spatial provider {Provider} has settings and enabled the spatial settings command, but did not provide a screen message", SpatialProvider?.GetType());
                return Task.CompletedTask;
            }

            settingsMessage.ViewContext = ViewContextHub.CurrentContext;
            settingsMessage.TryTokenize(NavigationToken);
            settingsMessage.Type = ScreenRequestType.Dialog;
            return settingsMessage.Show();
        }

        private async void WhenSpatialAttributesInvalidated(object sender, AsyncEventArgs e)
        {
            // Reloading replaces `Attributes` with new view models, and `HandleAsync` lets the
            // raiser await the reload.
            await e.HandleAsync(async () =>
            {
                await LoadSpatialAttributes();
            });
        }

        partial void OnAttributesChanging(IList<SpatialAttributeViewModel> oldValue, IList<SpatialAttributeViewModel> newValue)
        {
            if (oldValue != null)
            {
                // Old items lose the handler so replaced view models no longer drive selection.
                oldValue.ForEach(attribute => attribute.RequestSelect -= OnRequestSelected);
            }
        }

        partial void OnAttributesChanged(IList<SpatialAttributeViewModel> value)
        {
            if (value != null)
            {
                value.ForEach(attribute => attribute.RequestSelect += OnRequestSelected);
            }
        }

        partial void OnSpatialProviderChanging(ISpatialProvider oldValue, ISpatialProvider newValue)
        {
            if (oldValue != null)
            {
                // Moves the `MapInvalidated` subscription from the old provider to the new one, so
                // only the displayed provider updates the caption.
                oldValue.MapInvalidated -= OnMapInvalidated;
            }
        }

        partial void OnSpatialProviderChanged(ISpatialProvider value)
        {
            if (value != null)
            {
                value.MapInvalidated += OnMapInvalidated;
            }

            // The new provider may differ in legend and settings availability, so all three
            // commands are requeried.
            ShowSpatialAttributeSelectorCommand.InvalidateCanExecute();
            ShowSpatialSettingsCommand.InvalidateCanExecute();
            ShowLegendCommand.InvalidateCanExecute();
            // Fire-and-forget re-resolution from the current attribute; see the comment in
            // `InvalidateSpatialProvider` for why this does not loop.
            InvalidateSpatialProvider().SafeFireAndForget();
        }
    }
}
