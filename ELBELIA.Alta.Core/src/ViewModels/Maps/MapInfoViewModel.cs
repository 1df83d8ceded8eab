/*
 * Backs one map project entry in a settings panel, or one sub-map inside such a project, and
 * exposes its name, dates, grouping, sync counts, progress, last position and action buttons.
 * SetMapInfo fills the identity fields from a SystemMapInfo. OnAppeared, on a top-level map, opens
 * the project storage and builds one child view model per sub-map. Refresh reloads the details and
 * buttons, and it runs on selection, after a button executes and when a sync session completes.
 * Children pass through a DynamicData pipeline that hides filtered items, sorts them with a
 * swappable comparer and binds on the UI dispatcher. Child IsSelected changes flow back to keep
 * SelectedSubMap consistent.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DynamicData;
using DynamicData.Kernel;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.ViewModels.Maps;

[Injectable(InjectAs.Transient)]
public partial class MapInfoViewModel : ViewModelBase, ISettingPanelItem, IParentedSettingPanelItem
{
    /// <summary>
    /// These values are written to GroupingSortOrder together with the matching Grouping label in
    /// the IsAvailableLocally setter and in SetMapInfo.
    /// </summary>
    public const int LocalGroupingSortIndex = 0;
    public const int CloudGroupingSortIndex = 1;
    public const int LegacyGroupingSortIndex = 2;
    /// <summary>
    /// This is the read-only, UI-bound view of _buttonSourceCache, which UpdateButtons replaces as
    /// a whole.
    /// </summary>
    private readonly ReadOnlyObservableCollection<IconButtonViewModel> _buttons;
    private readonly SourceList<IconButtonViewModel> _buttonSourceCache;
    /// <summary>
    /// Holds the sub-map children that are not filtered out, sorted by the current _sortObservable
    /// comparer and updated on the UI dispatcher.
    /// </summary>
    private readonly ReadOnlyObservableCollection<MapInfoViewModel> _children;
    private readonly IMapButtonProvider _mapButtonProvider;
    private readonly IMapProjectManager _mapProjectManager;
    private readonly INavigationServiceProviderFacade _navigationServiceProviderFacade;
    /// <summary>
    /// Holds the current child comparer, starting with SortByName. Each UpdateSorter call pushes a
    /// new one, and SortAndBind re-sorts _children with it.
    /// </summary>
    private readonly BehaviorSubject<IComparer<MapInfoViewModel>> _sortObservable;
    private readonly IViewModelLocator _viewModelLocator;

    [ObservableProperty]
    private DateTime? _creationDate;
    [ObservableProperty]
    private string _description;
    [ObservableProperty]
    private string _grouping;
    [ObservableProperty]
    private int _groupingSortOrder;
    /// <summary>
    /// These are hand-written backing fields because the IsAvailableLocally setter also rewrites
    /// Grouping and GroupingSortOrder.
    /// </summary>
    private bool _isAvailableLocally;
    private bool _isCloudProject;
    [ObservableProperty] private bool _isFiltered;
    [ObservableProperty] private bool _isLastSelected;
    /// <summary>
    /// LastDisplayPosition is empty while loading, so a change to IsLoading must re-raise it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LastDisplayPosition))] private bool _isLoading;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty]
    private bool _isSyncing;
    [ObservableProperty]
    private DateTime? _lastModifiedTime;
    /// <summary>
    /// RangesDeep and RowsWide are read from MapContext, so both are re-raised when the context is
    /// replaced.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RangesDeep))]
    [NotifyPropertyChangedFor(nameof(RowsWide))] private MapProjectContext? _mapContext;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LastDisplayPosition))] private NavigationData? _navigationData;
    /// <summary>
    /// Refresh creates this source and OnDeselected cancels and drops it, which stops an in-flight
    /// refresh at its next cancellation check.
    /// </summary>
    private CancellationTokenSource? _tokenSource;

    /// <summary>
    /// A null value means nothing is pending. UpdatePendingSyncStatistics turns zero or negative
    /// counts into null.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingChanges))] private long? _pendingPullChanges;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingChanges))] private long? _pendingPushChanges;
    [ObservableProperty] private int _percentCompleteEstimate;
    /// <summary>
    /// Only UpdateSubMapSelection writes this field, and the selected child always comes from
    /// _childrenSourceCache.
    /// </summary>
    private MapInfoViewModel? _selectedSubMap;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SubText))]
    [NotifyPropertyChangedFor(nameof(SubTextHeader))] private bool _showUpdateSubText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))]
    private SubMapInfo? _subMapInfo;
    /// <summary>
    /// When true, OnAppeared clears the children instead of opening storage to list sub-maps.
    /// </summary>
    private bool _skipSubMapLoading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))]
    [NotifyPropertyChangedFor(nameof(SubText))]
    [NotifyPropertyChangedFor(nameof(SubTextHeader))]
    private SystemMapInfo? _systemMapInfo;

    ISettingPanelItem? IParentedSettingPanelItem.Parent => Parent;
    /// <summary>
    /// UpdateSubMapInformation sets this on each child it creates. RefreshSubMap uses it to accept
    /// only its own children.
    /// </summary>
    internal MapInfoViewModel? Parent { get; private set; }
    /// <summary>
    /// The setter raises no notification, so SetMapInfo and Refresh raise MapInfo by hand after
    /// changing it.
    /// </summary>
    public ELBELIA.Alta.Map.MapInfo? MapInfo { get; private set; }
    public bool IsSubMap { get; private set; }
    public IReadOnlyList<IconButtonViewModel> Buttons => _buttons;
    public IReadOnlyList<ISettingPanelItem> Children => _children;
    public bool HasChildren => _children.Count > 0;
    /// <summary>
    /// Shows the sub-map name first, then the project name, then an empty string.
    /// </summary>
    public string DisplayName => SubMapInfo?.Name ?? SystemMapInfo?.ProjectIdentifier.Name ?? string.Empty;
    /// <summary>
    /// Uses the sub-map identifier value for a sub-map and the project id otherwise.
    /// </summary>
    public string Name => SubMapInfo?.Identifier?.Value ?? SystemMapInfo?.ProjectIdentifier.Id ?? string.Empty;
    public object? View => null;
    public bool IsVisible => true;

    /// <summary>
    /// Maps each button in _buttonSourceCache to the subscription that runs Refresh after it
    /// executes, so that removing the button can dispose its subscription.
    /// </summary>
    private readonly ConcurrentDictionary<IconButtonViewModel, IDisposable> _afterExecuteDisposables;
    /// <summary>
    /// Children are keyed by sub-map identifier. A child without one maps to SubMapIdentifier.None,
    /// and AddOrUpdate with an existing key replaces that child.
    /// </summary>
    private readonly SourceCache<MapInfoViewModel, SubMapIdentifier> _childrenSourceCache;

    public MapInfoViewModel(IMapProjectManager mapProjectManager,
                            IMapButtonProvider mapButtonProvider,
                            INavigationServiceProviderFacade navigationServiceProviderFacade,
                            IViewModelLocator locator,
                            IAsyncDispatcher dispatcher,
                            ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _afterExecuteDisposables = new ConcurrentDictionary<IconButtonViewModel, IDisposable>();

        _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
        _mapButtonProvider = mapButtonProvider ?? throw new ArgumentNullException(nameof(mapButtonProvider));
        _navigationServiceProviderFacade =
            navigationServiceProviderFacade ?? throw new ArgumentNullException(nameof(navigationServiceProviderFacade));
        _viewModelLocator = locator ?? throw new ArgumentNullException(nameof(locator));

        // Both properties start as empty strings so that filtering and display never see null.
        Description = string.Empty;
        Grouping = string.Empty;

        _sortObservable = new BehaviorSubject<IComparer<MapInfoViewModel>>(SortByName).DisposeWith(this);

        _childrenSourceCache = new SourceCache<MapInfoViewModel, SubMapIdentifier>(mi =>
                                                                                       mi.SubMapInfo?.Identifier ??
                                                                                       SubMapIdentifier.None)
            .DisposeWith(this);

        // Each child's PropertyChanged is routed to WhenMapPropertyChanges to track selection, and
        // DisposeMany disposes children that leave the cache. The AutoRefresh on IsFiltered
        // re-runs the filter, the date AutoRefresh calls re-sort on edits, and every changeset
        // re-raises HasChildren.
        _childrenSourceCache.Connect()
                            .DisposeMany()
                            .OnItemAdded(vm => vm.PropertyChanged += WhenMapPropertyChanges)
                            .OnItemRemoved(vm => vm.PropertyChanged -= WhenMapPropertyChanges)
                            .OnItemUpdated((current, previous) =>
                            {
                                previous.PropertyChanged -= WhenMapPropertyChanges;
                                // The handler is detached before it is attached again, so the
                                // current item never holds it twice, even when current and
                                // previous are the same instance.
                                current.PropertyChanged -= WhenMapPropertyChanges;
                                current.PropertyChanged += WhenMapPropertyChanges;
                            })
                            .AutoRefresh(vm => vm.IsFiltered)
                            .Filter(vm => !vm.IsFiltered)
                            .AutoRefresh(x => x.LastModifiedTime) // Auto-refresh when modified time updates
                            .AutoRefresh(x => x.CreationDate)
                            .ObserveOnUI(dispatcher)
                            .SortAndBind(out _children, _sortObservable)
                            .Subscribe(_ => OnPropertyChanged(nameof(HasChildren)))
                            .DisposeWith(this);

        // Each added button gets a Refresh hook that runs after it executes. OnItemRemoved
        // disposes that hook, and DisposeMany disposes the button itself.
        _buttonSourceCache = new SourceList<IconButtonViewModel>().DisposeWith(this);
        _buttonSourceCache.Connect()
                          .DisposeMany()
                          .OnItemAdded(vm => _afterExecuteDisposables.GetOrAdd(vm, vm.InterceptAfterExecuted(Refresh)))
                          .OnItemRemoved(vm =>
                          {
                              if (_afterExecuteDisposables.TryRemove(vm, out var disposable)) disposable.Dispose();
                          })
                          .ObserveOnUI(dispatcher)
                          .Bind(out _buttons)
                          .Subscribe()
                          .DisposeWith(this);

        // Both registrations last until the view model is disposed, when UnregisterAll runs
        // through the disposable below.
        WeakReferenceMessenger.Default.RegisterSafe<MapSyncStatusUpdatedMessage>(this, WhenMapSyncStatusChanges);
        WeakReferenceMessenger.Default.RegisterSafe<MapSyncSessionCompletedMessage>(this, WhenMapSyncSessionCompletes);
        Disposable.Create(() => WeakReferenceMessenger.Default.UnregisterAll(this)).DisposeWith(this);
    }

    /// <summary>
    /// This is true only for a downloaded cloud project with at least one pending pull or push. A
    /// null count fails the &gt; 0 test.
    /// </summary>
    public bool HasPendingChanges => IsCloudProject && IsAvailableLocally &&
                                     (PendingPullChanges > 0 || PendingPushChanges > 0);

    public MapInfoViewModel? SelectedSubMap
    {
        get => _selectedSubMap;
        private set => SetProperty(ref _selectedSubMap, value);
    }

    /// <summary>
    /// Converts the last navigation plot to display coordinates for this map, or sub-map, and
    /// formats them as "x, y". It is empty while loading or when any input is missing.
    /// </summary>
    public string LastDisplayPosition
    {
        get
        {
            if (!IsLoading && NavigationData is not null && MapInfo is not null && SystemMapInfo is not null)
            {
                var plot = new PlotKey(NavigationData.CurrentPlotPosition);
                var mapContext = new MapProjectContext(SystemMapInfo, MapInfo, SubMapInfo);

                var displayConverter = new PhysicalToDisplayConverter(MapInfo, SubMapInfo);
                var displayPlot = GridSpatial.GetDisplayPlot(plot, mapContext, displayConverter);

                return $"{displayPlot.Item1}, {displayPlot.Item2}";
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Uses the sub-map size when the context has a sub-map, otherwise the whole map size, and 0
    /// with no context. RowsWide below follows the same rule.
    /// </summary>
    public int RangesDeep => MapContext?.SubMapContext?.MapSize.RangesDeep ?? MapContext?.MapSize.RangesDeep ?? 0;
    public int RowsWide => MapContext?.SubMapContext?.MapSize.RowsWide ?? MapContext?.MapSize.RowsWide ?? 0;

    /// <summary>
    /// Has two modes. ShowUpdateSubText gives the time since the last modification, and otherwise
    /// the creation time is shown.
    /// </summary>
    public string SubText
    {
        get
        {
            if (SystemMapInfo is null) return string.Empty;
            // For example, a map modified 90 minutes ago has TotalMinutes 90, which is not under
            // 2, and TotalHours 1.5, which is not under 1 but is under 2, so it shows OneHourAgo.
            // After 20 days it shows the long date, and after 45 days the short date.
            if (ShowUpdateSubText)
            {
                var lastMod = LastModifiedTime;
                var now = DateTime.Now;
                var activity = now - lastMod;
                // The subtraction yields null when LastModifiedTime is null, and that case falls
                // through to an empty string.
                if (activity is { } act)
                {
                    if (act.TotalMinutes < 2)
                    {
                        return Resource.SecondsAgo;
                    }

                    if (act.TotalHours < 1)
                    {
                        // The format receives the fractional TotalMinutes double. How it is
                        // rounded depends on the resource string.
                        return string.Format(Resource.MinutesAgo, act.TotalMinutes);
                    }

                    if (act.TotalHours < 2)
                    {
                        return Resource.OneHourAgo;
                    }

                    if (act.TotalHours < 25)
                    {
                        return string.Format(Resource.HoursAgo, act.TotalHours);
                    }

                    if (act.TotalDays < 14)
                    {
                        return string.Format(Resource.DaysAgo, act.TotalDays);
                    }

                    if (act.TotalDays < 30)
                    {
                        return lastMod?.ToLongDateString() ?? string.Empty;
                    }
                    else
                    {
                        return lastMod?.ToShortDateString() ?? string.Empty;
                    }
                }

                return "";
            }

            // A creation time under one day old shows only the time, one under seven days shows
            // the weekday with a 12-hour time, and older or missing dates use the short date, or
            // empty when null.
            var creation = DateTime.Now - CreationDate;

            if (creation is { } dur)
            {
                if (dur.TotalDays < 1)
                {
                    return CreationDate?.ToLongTimeString() ?? string.Empty;
                }

                if (dur.TotalDays < 7)
                {
                    return CreationDate?.ToString("dddd hh:mm tt") ?? string.Empty;
                }
            }

            return CreationDate?.ToShortDateString() ?? string.Empty;
        }
    }

    /// <summary>
    /// The "created" label is shown only in creation mode, because the update texts need no header.
    /// </summary>
    public string SubTextHeader => ShowUpdateSubText ? string.Empty : Resource.CreatedColon;

    /// <summary>
    /// Every assignment overwrites Grouping and GroupingSortOrder, so SetMapInfo applies the legacy
    /// grouping after setting this.
    /// </summary>
    public bool IsAvailableLocally
    {
        get => _isAvailableLocally;
        private set
        {
            SetProperty(ref _isAvailableLocally, value);
            Grouping = value ? LocalGrouping : CloudGrouping;
            GroupingSortOrder = value ? LocalGroupingSortIndex : CloudGroupingSortIndex;
        }
    }

    public bool IsCloudProject
    {
        get => _isCloudProject;
        private set => SetProperty(ref _isCloudProject, value);
    }

    /// <summary>
    /// Setting this to false clears the children so that the next OnAppeared rebuilds them. Setting
    /// it to true leaves the existing children in place.
    /// </summary>
    public bool SkipSubMapLoading
    {
        get => _skipSubMapLoading;
        set
        {
            _skipSubMapLoading = value;
            if (!value)
            {
                _childrenSourceCache.Clear();
            }
        }
    }

    public static readonly string CloudGrouping = Resource.Cloud;
    public static readonly string LocalGrouping = Resource.Local;
    public static readonly string LegacyGrouping = Resource.Legacy;

    /// <summary>
    /// Each access returns a new comparer instance.
    /// </summary>
    public static IMapSorter SortByDate => new DateComparer();
    public static IMapSorter SortByName => new NameComparer();
    public static IMapSorter SortByUpdate => new UpdatedComparer();

    /// <summary>
    /// Re-sorts only this view model's direct children. Each child keeps its own sorter for its own
    /// children.
    /// </summary>
    public void UpdateSorter(IComparer<MapInfoViewModel> mapSorter)
    {
        _sortObservable.OnNext(mapSorter);
    }

    /// <summary>
    /// A matching map resets all its children with an empty filter, which always matches, so a
    /// matching parent shows every sub-map. Otherwise the filter is applied recursively, and the
    /// map is hidden only if every child is hidden. With no children, All returns true, so the map
    /// is hidden.
    /// </summary>
    public void UpdateTextFilter(string filter)
    {
        var matchesFilter = DoesMapMatchFilterText(filter, this);
        if (matchesFilter)
        {
            _childrenSourceCache.Items.ForEach(vm => vm.UpdateTextFilter(string.Empty));
            IsFiltered = false;
        }
        else
        {
            _childrenSourceCache.Items.ForEach(vm => vm.UpdateTextFilter(filter));
            IsFiltered = _childrenSourceCache.Items.All(vm => vm.IsFiltered);
        }
    }

    /// <summary>
    /// A blank filter matches everything. Otherwise the text is searched case-insensitively in the
    /// display name, both creation date strings and the description.
    /// </summary>
    private static bool DoesMapMatchFilterText(string filterText, MapInfoViewModel mapInfoViewModel)
    {
        if (string.IsNullOrWhiteSpace(filterText))
        {
            return true;
        }

        var matchesFilter =
            mapInfoViewModel.DisplayName.Contains(filterText,
                                                  StringComparison.InvariantCultureIgnoreCase) ||
            (mapInfoViewModel.CreationDate?.ToLongDateString()
                .Contains(filterText, StringComparison.InvariantCultureIgnoreCase) ?? false) ||
            (mapInfoViewModel.CreationDate?.ToShortDateString()
                .Contains(filterText, StringComparison.InvariantCultureIgnoreCase) ?? false) ||
            mapInfoViewModel.Description.Contains(filterText,
                                                  StringComparison.InvariantCultureIgnoreCase);

        return matchesFilter;
    }

    [RelayCommand]
    public async Task SelectSubMap(MapInfoViewModel? selectedSubMap)
    {
        // A null argument, or a child without a sub-map identifier, clears the selection instead
        // of selecting.
        if (selectedSubMap?.SubMapInfo?.Identifier == null)
        {
            await UpdateSubMapSelection(selection: null, previousSelection: SelectedSubMap);
        }
        else
        {
            var previous = SelectedSubMap;
            await UpdateSubMapSelection(selectedSubMap, previous);
        }
    }

    /// <summary>
    /// Reselecting the same instance skips deselection, so that child is not cancelled.
    /// SelectedSubMap is set before IsSelected becomes true, so the child's notification reaches
    /// WhenMapPropertyChanges with the child already selected and starts no second selection.
    /// </summary>
    private async Task UpdateSubMapSelection(MapInfoViewModel? selection, MapInfoViewModel? previousSelection)
    {
        if (previousSelection is not null && !ReferenceEquals(previousSelection, selection))
        {
            previousSelection.IsSelected = false;
            previousSelection.OnDeselected();
        }

        if (selection is not null)
        {
            SelectedSubMap = selection;
            selection.IsSelected = true;
            // OnSelected runs a Refresh of the selected child.
            await selection.OnSelected();
        }
        else
        {
            SelectedSubMap = null;
        }
    }

    /// <summary>
    /// The message content is not checked, so any completed session refreshes this map. A refresh
    /// already under way makes this call return at once.
    /// </summary>
    private void WhenMapSyncSessionCompletes(object recipient, MapSyncSessionCompletedMessage message)
    {
        Refresh().SafeFireAndForget();
    }

    private void WhenMapSyncStatusChanges(object recipient, MapSyncStatusUpdatedMessage message)
    {
        // Messages about other projects are ignored. The counts are copied as sent, without the
        // zero-to-null step of UpdatePendingSyncStatistics.
        if (SystemMapInfo is null || SystemMapInfo.ProjectIdentifier != message.ProjectIdentifier)
        {
            return;
        }

        PendingPullChanges = message.PendingPull;
        PendingPushChanges = message.PendingPush;
        IsSyncing = message.IsSyncing;
    }

    /// <summary>
    /// Handles only IsSelected changes raised by children. A child selected or deselected directly
    /// becomes, or stops being, SelectedSubMap, and IsSelected is then re-raised on this view model
    /// for anything listening to it.
    /// </summary>
    private void WhenMapPropertyChanges(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not MapInfoViewModel mapInfoViewModel) return;

        switch (e.PropertyName)
        {
            case nameof(IsSelected):
                if (mapInfoViewModel.IsSelected)
                {
                    if (mapInfoViewModel != SelectedSubMap)
                    {
                        UpdateSubMapSelection(selection: mapInfoViewModel, previousSelection: SelectedSubMap)
                            .SafeFireAndForget();
                    }
                }
                else
                {
                    if (ReferenceEquals(mapInfoViewModel, SelectedSubMap))
                    {
                        UpdateSubMapSelection(selection: null, previousSelection: SelectedSubMap)
                            .SafeFireAndForget();
                    }
                }

                OnPropertyChanged(nameof(IsSelected));
                break;
        }
    }

    /// <summary>
    /// When no MapInfo is given, a 1 by 1 placeholder named after the project with an empty
    /// position is used. A non-null subMapInfo marks this view model as a sub-map, and MapContext
    /// is rebuilt last so that the size properties see the new data.
    /// </summary>
    public void SetMapInfo(SystemMapInfo systemMapInfo, ELBELIA.Alta.Map.MapInfo? mapInfo = null,
                           ELBELIA.Alta.Map.SubMapInfo? subMapInfo = null)
    {
        SystemMapInfo = systemMapInfo;
        MapInfo = mapInfo ?? new ELBELIA.Alta.Map.MapInfo(systemMapInfo.ProjectIdentifier.Name, new MapSize(1, 1),
                                                     PlotPosition.Empty);
        SubMapInfo = subMapInfo;
        Description = subMapInfo?.Description ?? systemMapInfo.Description?.Value ?? string.Empty;
        CreationDate = systemMapInfo.CreationDate?.Value;

        IsSubMap = subMapInfo is not null;

        // A cloud project counts as local only once it is downloaded, and every other project is
        // treated as local.
        if (systemMapInfo is SystemCloudMapInfo { IsDownloaded: var downloaded })
        {
            IsCloudProject = true;
            IsAvailableLocally = downloaded;
        }
        else
        {
            IsCloudProject = false;
            IsAvailableLocally = true;
        }

        // This runs after IsAvailableLocally because that setter would overwrite the legacy
        // grouping.
        if (systemMapInfo.ProjectIdentifier.TryGetLegacyFilePath(out _))
        {
            Grouping = LegacyGrouping;
            GroupingSortOrder = LegacyGroupingSortIndex;
        }

        OnPropertyChanged(nameof(MapInfo));

        MapContext = new MapProjectContext(SystemMapInfo, MapInfo, subMapInfo);
    }

    /// <summary>
    /// Creates a child through the locator, sets Parent before SetMapInfo, shares this map's
    /// MapInfo and adds the child by identifier, so a repeated load replaces it. A failure is
    /// logged per sub-map so that the other sub-maps still load.
    /// </summary>
    private async ValueTask UpdateSubMapInformation(SubMapInfo subMap)
    {
        try
        {
            var viewModel = _viewModelLocator.GetViewModel<MapInfoViewModel>(MirusViewContext.Maps);
            viewModel.Parent = this;
            viewModel.SetMapInfo(SystemMapInfo!, MapInfo, subMap);
            _childrenSourceCache.AddOrUpdate(viewModel);

            // The child's OnAppeared returns immediately because it is a sub-map.
            await viewModel.OnAppeared();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to load sub-map {SubMapName} from project with identifier: {MapIdentifier}",
                            subMap.Name, SystemMapInfo!.ProjectIdentifier);
        }
    }

    /// <summary>
    /// Only top-level maps load children. IsLoading stays true throughout, so Refresh calls made
    /// meanwhile return without doing anything.
    /// </summary>
    public async Task OnAppeared()
    {
        if (SystemMapInfo is null) return;

        if (IsSubMap)
        {
            return;
        }

        try
        {
            IsLoading = true;

            if (!IsAvailableLocally || SkipSubMapLoading)
            {
                _childrenSourceCache.Clear();
                ClearStatus();
                return;
            }

            LastModifiedTime = await _mapProjectManager.GetModifiedTime(SystemMapInfo.ProjectIdentifier);

            // After ConfigureAwait(false) the remaining steps may run off the calling context.
            // Child additions still reach the UI through the pipeline's dispatcher.
            var mapAccess = await _mapProjectManager
                .OpenMapProject(SystemMapInfo.ProjectIdentifier, SubMapIdentifier.None).ConfigureAwait(false);

            try
            {
                var subMaps = await mapAccess.Storage.GetAllSubMapInfo().ConfigureAwait(false);
                await subMaps.ForEachAsync(UpdateSubMapInformation).ConfigureAwait(false);
                // For this first load, the pending pull count is queried from the cloud, not read
                // from the cached value.
                await UpdatePendingSyncStatistics(mapAccess, CancellationToken.None, true);
            }
            finally
            {
                mapAccess?.Dispose();
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to load sub-maps from project with identifier: {MapIdentifier}",
                            SystemMapInfo!.ProjectIdentifier);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Resets everything the sync messages and refresh fill in, so a map that is not available
    /// locally shows no stale status.
    /// </summary>
    private void ClearStatus()
    {
        PendingPullChanges = null;
        PendingPushChanges = null;
        IsSyncing = false;
        LastModifiedTime = null;
    }

    /// <summary>
    /// Cancellation takes effect only at Refresh's ThrowIfCancellationRequested checks and in calls
    /// that receive the token.
    /// </summary>
    public void OnDeselected()
    {
        _tokenSource?.Cancel();
        _tokenSource = null;
    }

    public async ValueTask OnSelected()
    {
        await Refresh();
    }

    /// <summary>
    /// Fetches buttons for the current MapContext and treats a null result as empty. Each button
    /// gets a Refresh hook tied to its own lifetime, and the list is replaced in one Edit so the UI
    /// sees a single change.
    /// </summary>
    private async Task UpdateButtons()
    {
        var buttons = await _mapButtonProvider.GetButtons(MapContext);

        (buttons ?? []).ForEach(b => b.InterceptAfterExecuted(Refresh).DisposeWith(b));

        _buttonSourceCache.Edit(list =>
        {
            list.Clear();
            list.AddRange(buttons ?? []);
        });
    }

    /// <summary>
    /// Accepts only its own children that have a sub-map identifier. If storage no longer knows the
    /// sub-map, the child is removed and the selection is cleared. Otherwise the child is
    /// refreshed, and OnSelected also runs when it is the selected child.
    /// </summary>
    public async Task RefreshSubMap(MapInfoViewModel viewModel)
    {
        if (!ReferenceEquals(viewModel.Parent, this)
            || viewModel.SubMapInfo?.Identifier == null
            || SystemMapInfo == null)
        {
            return;
        }

        var mapAccess = await _mapProjectManager.OpenMapProject(SystemMapInfo.ProjectIdentifier, SubMapIdentifier.None);

        try
        {
            if (await mapAccess.Storage.GetSubMapInfo(viewModel.SubMapInfo!.Identifier) is not { } subMap)
            {
                _childrenSourceCache.Remove(viewModel);
                await SelectSubMap(null);
                return;
            }

            await viewModel.Refresh();

            if (ReferenceEquals(SelectedSubMap, viewModel))
            {
                await viewModel.OnSelected();
            }
        }
        finally
        {
            mapAccess?.Dispose();
        }
    }

    /// <summary>
    /// Overlapping calls are dropped rather than queued because of the IsLoading check. The system
    /// map info is re-read and reapplied while the current MapInfo and SubMapInfo are kept, and a
    /// map that is not local only updates its buttons and clears its status.
    /// </summary>
    public async Task Refresh()
    {
        if (SystemMapInfo is null || IsLoading) return;

        IsLoading = true;
        _tokenSource = new CancellationTokenSource();
        var token = _tokenSource.Token;

        try
        {
            var systemMapInfo = await _mapProjectManager.GetMap(SystemMapInfo.ProjectIdentifier);

            if (systemMapInfo == null)
            {
                return;
            }

            SetMapInfo(systemMapInfo, MapInfo, SubMapInfo);

            if (!IsAvailableLocally)
            {
                await UpdateButtons();
                ClearStatus();
                return;
            }

            LastModifiedTime = await _mapProjectManager.GetModifiedTime(SystemMapInfo.ProjectIdentifier);

            var mapAccess = await _mapProjectManager.OpenMapProject(SystemMapInfo.ProjectIdentifier, SubMapIdentifier.None);

            try
            {
                token.ThrowIfCancellationRequested();
                // The placeholder MapInfo from SetMapInfo is replaced by the stored one. A missing
                // map stops here, and the finally blocks still dispose storage and reset
                // IsLoading.
                MapInfo = await mapAccess.Storage.GetMapInfo();

                if (MapInfo == null)
                {
                    Logger.LogWarning("Failed to find map storage for map {MapName}", SystemMapInfo.ProjectIdentifier.Name);
                    return;
                }

                token.ThrowIfCancellationRequested();

                await UpdatePendingSyncStatistics(mapAccess, token, true);

                var lastPlot =
                    await mapAccess.Storage.GetLastSequenceNumber(_navigationServiceProviderFacade.NavigationOrder);
                // This estimates progress from the last sequence number over the total plots. For
                // example, 250 of 1000 gives 25, and the result is capped at 100.
                PercentCompleteEstimate = Math.Min((int)((double)lastPlot / MapInfo.TotalPlots * 100d), 100);

                var lastHarvest =
                    await HarvestRestarter.FindLastExecutedNavigation(_navigationServiceProviderFacade,
                                                                      mapAccess.Storage);
                // NavigationData comes from the last executed harvest, when there is one, and it
                // feeds LastDisplayPosition.
                if (lastHarvest?.NavigationData != null)
                {
                    NavigationData = lastHarvest.Service.DeserializeNavigationData(lastHarvest.NavigationData.SerializedNavigationData);
                }

                // Check to see of sub-maps and navigation data is within the order of the sub-map.
                // Ignore navigation data position if outside of sub-map.
                if (IsSubMap &&
                    NavigationData != null &&
                    MapContext?.SubMapContext != null &&
                    GridSpatial.IsOutSideSubMap(new PlotKey(NavigationData.CurrentPlotPosition), MapContext.SubMapContext))
                {
                    NavigationData = null;
                }

                // The context is rebuilt with the freshly read MapInfo before the buttons are
                // requested for it.
                MapContext = new MapProjectContext(SystemMapInfo, MapInfo, SubMapInfo);

                token.ThrowIfCancellationRequested();

                await UpdateButtons();
                OnPropertyChanged(nameof(MapInfo));
            }
            finally
            {
                mapAccess?.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled refresh is only logged at debug level and leaves the buttons as they
            // were.
            Logger.LogDebug("Open selected map {MapName} cancelled", DisplayName);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Map buttons could not be loaded for {Project}", SystemMapInfo.ProjectIdentifier);
            // Any other failure empties the button list and shows an error toast with the project
            // name.
            _buttonSourceCache.Clear();
            await ToastNotification.ShowError(string.Format(CultureInfo.CurrentCulture,
                Resource.MapInfoViewModel_Buttons_for_the__0__project_could_not_be_loaded,
                SystemMapInfo.ProjectIdentifier.Name));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Only cloud storage that is not offline-only reports sync status, and every other storage
    /// clears it. The pull count comes either from a cloud query or from the cached count, and a
    /// failing query, including a cancelled one, is swallowed and leaves the previous value.
    /// </summary>
    private async Task UpdatePendingSyncStatistics(IMapStorageAccess mapAccess, CancellationToken token, bool getPendingFromCloud)
    {
        if (mapAccess.Storage is ELBELIA.Alta.Cloud.ICloudMapStorage { IsOfflineOnly: false } cms)
        {
            if (getPendingFromCloud)
            {
                try
                {
                    var pullCount = await cms.GetPendingPullCount(token);
                    PendingPullChanges = pullCount;
                }
                catch { }
            }
            else
            {
                PendingPullChanges = cms.PendingPullOperations;
            }

            // The pattern "is not > 0" also matches null, so null, zero and negative counts all
            // end up as null.
            if (PendingPullChanges is not > 0)
            {
                PendingPullChanges = null;
            }

            PendingPushChanges = cms.PendingPushOperations;
            if (PendingPushChanges is not > 0)
            {
                PendingPushChanges = null;
            }

            IsSyncing = cms.SyncInProgress;
        }
        else
        {
            PendingPullChanges = null;
            PendingPushChanges = null;
            IsSyncing = false;
        }
    }

    /// <summary>
    /// Looks up a child by its sub-map identifier. When no child has that identifier, nothing
    /// changes and a completed task is returned.
    /// </summary>
    public Task TrySelectSubMap(SubMapIdentifier subMapIdentifier)
    {
        if (_childrenSourceCache.Lookup(subMapIdentifier).ValueOrDefault() is { } viewModel)
        {
            return SelectSubMap(viewModel);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Each child's own change handler passes the new mode down to its children, so the whole tree
    /// switches together.
    /// </summary>
    partial void OnShowUpdateSubTextChanged(bool value)
    {
        foreach (var viewModel in _childrenSourceCache.Items)
        {
            viewModel.ShowUpdateSubText = value;
        }

        OnPropertyChanged(nameof(SubText));
        OnPropertyChanged(nameof(SubTextHeader));
    }

    /// <summary>
    /// Sorts by creation date, newest first. Maps without a date sort before dated ones, so a null
    /// x against a dated y returns -1.
    /// </summary>
    public class DateComparer : IMapSorter, IComparer<MapInfoViewModel>
    {
        public int Compare(MapInfoViewModel? x, MapInfoViewModel? y)
        {
            if (x?.CreationDate is null && y?.CreationDate is null)
            {
                return 0;
            }

            if (x?.CreationDate is null)
            {
                return -1;
            }

            if (y?.CreationDate is null)
            {
                return 1;
            }

            // The arguments are swapped to give descending order, so the later date comes first.
            return DateTime.Compare(y.CreationDate.Value, x.CreationDate.Value);
        }

        public string DisplayName => Resource.Creation;
        public string Name => "creation";
    }

    /// <summary>
    /// Maps without a project identifier sort first, and maps that have one are ordered by
    /// LastModifiedTime.
    /// </summary>
    public class UpdatedComparer : IMapSorter, IComparer<MapInfoViewModel>
    {
        /// <summary>
        /// This name identifies the sorter and is also returned by Name.
        /// </summary>
        public static string SorterName = "updated";

        public int Compare(MapInfoViewModel? x, MapInfoViewModel? y)
        {
            if (x?.SystemMapInfo?.ProjectIdentifier == null && y?.SystemMapInfo?.ProjectIdentifier == null)
            {
                return 0;
            }

            if (x?.SystemMapInfo?.ProjectIdentifier == null)
            {
                return -1;
            }

            if (y?.SystemMapInfo?.ProjectIdentifier == null)
            {
                return 1;
            }

            // Newest modification first. Maps without a modified time sort after those that have
            // one, and two maps without a time compare as equal.
            return Nullable.Compare(y.LastModifiedTime, x.LastModifiedTime);
        }

        public string DisplayName => Resource.Updated;
        public string Name => SorterName;
    }

    /// <summary>
    /// Delegates to NaturalSort.Compare on DisplayName, and a null view model passes a null name.
    /// </summary>
    public class NameComparer : IMapSorter, IComparer<MapInfoViewModel>
    {
        public int Compare(MapInfoViewModel? x, MapInfoViewModel? y)
        {
            return NaturalSort.Compare(x?.DisplayName, y?.DisplayName);
        }

        public string DisplayName => Resource.Name;
        public string Name => "name";
    }
}
