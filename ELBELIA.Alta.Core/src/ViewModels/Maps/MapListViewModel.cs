/*
 * Keeps a keyed cache of map view models built from the map project manager, and exposes them as a
 * filtered, sorted list bound on the UI dispatcher, with either single or multiple selection. Map
 * info from the manager goes through AddOrUpdateMapInfoViewModel into _mapsSource. From there a
 * DynamicData pipeline drops filtered items and sorts by grouping order, then by the chosen
 * sorter, into _maps. Manager events, messenger messages and the public refresh methods reload
 * entries and then call Reselect, which restores the selection through AddMapSelection. Each
 * cached item's PropertyChanged is routed to WhenMapPropertyChanges, which feeds selection changes
 * back into the same methods, and every subscription is disposed with the view model.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta;
using ELBELIA.Alta.Licensing;
using ELBELIA.Alta.Services;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.System;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.Views;

namespace ELBELIA.Alta.ViewModels.Maps;

/// <summary>
/// Identifies a collection of <see cref="MapInfoViewModel"/> in their managed state.
/// </summary>
[Injectable(InjectAs.Transient)]
public partial class MapListViewModel : ViewModelBase, IMapList
{
    private readonly IViewModelLocator _locator;
    /// <summary>
    /// Filled by SortAndBind in the constructor, so it only holds unfiltered items in comparer
    /// order, while _mapsSource.Items holds every item in cache order.
    /// </summary>
    private readonly ReadOnlyObservableCollection<MapInfoViewModel> _maps;
    private readonly List<IMapSorter> _mapSorters;
    /// <summary>
    /// Keyed by each view model's ProjectIdentifier, so adding a second view model for the same
    /// project replaces the cached one and fires the pipeline's item-updated callback rather than
    /// the added one.
    /// </summary>
    private readonly SourceCache<MapInfoViewModel, MapProjectIdentifier> _mapsSource;

    /// <summary>
    /// Gets or sets whether to support loading sub maps as selectable maps.
    /// </summary>
    [ObservableProperty]
    private bool _allowSubMapSelection = true;

    private readonly ISettings _settings;
    
    /// <inheritdoc cref="IMapList.HasSelection"/>
    public bool HasSingleSelection => SelectionMode == MapSelectionMode.Single && SelectedMap is not null;

    /// <inheritdoc cref="IMapList.HasSelection"/>
    public bool HasMultiSelection => SelectionMode == MapSelectionMode.Multiple && SelectedMaps.Count > 0;

    /// <inheritdoc cref="IMapList.HasSelection"/>
    public bool HasSelection => HasSingleSelection || HasMultiSelection;

    /// <inheritdoc cref="IMapList.HasSubmapSelection"/>
    public bool HasSubmapSelection => SelectedMapContext is { IsSubMap: true } || SelectedMaps.Any(s => s.IsSubMap);

    /// <summary>
    /// Mirrors _mapsSource as is, with no filtering or sorting, unlike Maps.
    /// </summary>
    public IObservableCache<MapInfoViewModel, MapProjectIdentifier> MapListObservable { get; }
    
    /// <inheritdoc cref="IMapList.MapProjectManager"/>
    public IMapProjectManager MapProjectManager { get; }

    /// <inheritdoc cref="IMapList.Maps"/>
    public IReadOnlyList<MapInfoViewModel> Maps => _maps;

    /// <inheritdoc cref="IMapList.MapSorters"/>
    public IReadOnlyList<IMapSorter> MapSorters => _mapSorters;

    /// <summary>
    /// Gets whether load in operation is in progress.
    /// </summary>
    [ObservableProperty]
    private bool _loadInProgress;

    /// <summary>
    /// Replaced as a whole by UpdateSelectedMaps rather than edited in place, so the list passed
    /// out as the previous selection in SelectedItemsChanged stays as it was.
    /// </summary>
    private List<MapInfoViewModel> _selectedMaps = [];
    
    /// <inheritdoc />
    public IReadOnlyList<MapInfoViewModel> SelectedMaps => _selectedMaps;

    /// <inheritdoc cref="IMapList.SelectedMapContext"/>
    public MapInfoViewModel? SelectedMapContext => SelectedMap?.SelectedSubMap ?? SelectedMap;
    
    private MapInfoViewModel? _selectedMap;
    
    /// <inheritdoc cref="IMapList.SelectedMap"/>
    public MapInfoViewModel? SelectedMap
    {
        get => _selectedMap; 
        private set
        {
            // Skipping equal values keeps the six notifications below from firing when nothing
            // changed.
            if (Equals(value, _selectedMap)) return;

            _selectedMap = value;
            
            // All of these are computed from SelectedMap and raise nothing by themselves, so each
            // must be raised here.
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSingleSelection));
            OnPropertyChanged(nameof(HasMultiSelection));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(HasSubmapSelection));
            OnPropertyChanged(nameof(SelectedMapContext));
        }
    }

    /// <summary>
    /// Gets or sets the string used to filter <see cref="Maps"/>.
    /// </summary>
    [ObservableProperty]
    private string? _searchText;

    /// <summary>
    /// Gets or sets the <see cref="IMapSorter"/> to sort <see cref="Maps"/>.
    /// </summary>
    [ObservableProperty]
    [ReactiveProperty]
    private IMapSorter _selectedSorter;

    /// <summary>
    /// Decides which state is authoritative: in Single mode SelectedMap, in Multiple mode
    /// SelectedMaps rebuilt from the items' IsSelected flags.
    /// </summary>
    [ObservableProperty]
    private MapSelectionMode _selectionMode;

    public event EventHandler<SelectedMapChangedEventArgs>? SelectedItemChanged;

    public event EventHandler<SelectedMapsChangedEventArgs>? SelectedItemsChanged;
    
    CommunityToolkit.Mvvm.Input.IRelayCommand<MapInfoViewModel?> IMapList.SelectMapCommand => SelectMapCommand;

    /// <inheritdoc cref="IMapList.SelectedMap"/>
    MapInfoViewModel? IMapList.SelectedMap => SelectedMap;

    /// <summary>
    /// Builds a new list copy on every access.
    /// </summary>
    IReadOnlyList<MapInfoViewModel?> IMapList.Maps => Maps.ToList();

    /// <summary>
    /// In Single mode this clears SelectedMap only when it is this map, and always empties the
    /// multi list. In Multiple mode it rebuilds the list from IsSelected flags, so the map must
    /// already have IsSelected false, as it does when WhenMapPropertyChanges calls this.
    /// </summary>
    public void RemoveMapSelection(MapInfoViewModel map)
    {
        if (SelectionMode == MapSelectionMode.Single)
        {
            if (SelectedMap == map)
                SelectedMap = null;
            UpdateSelectedMaps(new List<MapInfoViewModel>());
        }            
        else
        {
            RefreshSelectedMaps();
        }

        NotifySelectionPropertiesChanged();
    }

    /// <summary>
    /// The has-selection properties are computed and do not notify on their own, so callers raise
    /// this after changing _selectedMaps.
    /// </summary>
    private void NotifySelectionPropertiesChanged()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasSingleSelection));
        OnPropertyChanged(nameof(HasMultiSelection));
        OnPropertyChanged(nameof(HasSubmapSelection));
    }

    /// <inheritdoc cref="IMapList.AddMapSelection"/>
    public async Task AddMapSelection(MapInfoViewModel? map, MapInfoViewModel? previousSelection = null)
    {
        if (SelectionMode == MapSelectionMode.Single)
        {
            // The previous map is deselected only when it differs, so re-selecting the current map
            // leaves it selected.
            if (previousSelection is not null && previousSelection != map)
            {
                previousSelection.IsSelected = false;
                previousSelection.OnDeselected();
            }
            
            // Single mode keeps the multi list empty; this raises SelectedItemsChanged only if the
            // list held anything.
            UpdateSelectedMaps(new List<MapInfoViewModel>());

            if (SelectedMap != map) SelectedMap = map;

            if (map is not null)
            {
                map.IsSelected = true;

                // OnSelected runs on the thread pool. Because of ConfigureAwait(false), the event
                // and notifications after it may run off the calling thread.
                await Task.Run(map.OnSelected).ConfigureAwait(false);

                // Raised only for a non-null map, so clearing the selection raises no
                // SelectedItemChanged.
                SelectedItemChanged?.Invoke(this, new SelectedMapChangedEventArgs(previousSelection, map));
            }
        }
        else
        {
            // Multiple mode ignores the map argument and rebuilds the list from the flags of all
            // cached items.
            SelectedMap = null;
            RefreshSelectedMaps();
        }
        
        NotifySelectionPropertiesChanged();
    }

    private void RefreshSelectedMaps()
    {
        // Items includes filtered-out maps, so hidden maps that are still flagged stay in the
        // selection.
        var selectedMaps = _mapsSource.Items.Where(mapInfo => mapInfo.IsSelected).ToList();
        UpdateSelectedMaps(selectedMaps);
    }

    private void UpdateSelectedMaps(List<MapInfoViewModel> maps)
    {
        // Returns early when both lists are empty, so no event is raised.
        if (maps.Count < 1 && _selectedMaps.Count < 1)
            return;

        var previousSelected = _selectedMaps.ToList();

        // SequenceEqual compares order, so [A, B] against [B, A] still counts as a change and
        // raises the event.
        if (!previousSelected.SequenceEqual(maps))
        {
            _selectedMaps = maps;

            SelectedItemsChanged?.Invoke(this, new SelectedMapsChangedEventArgs(previousSelected, _selectedMaps));
        }
    }
    
    public MapListViewModel(IMapProjectManager mapProjectManager, ISettings settings, IViewModelLocator locator, IAsyncDispatcher dispatcher,  ILogger<MapListViewModel> logger):base(logger)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _locator = locator?? throw new ArgumentNullException(nameof(locator));
        
        MapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager)); 
        // The key selector dereferences SystemMapInfo, so a view model needs its map info set
        // before it is added.
        _mapsSource = new SourceCache<MapInfoViewModel, MapProjectIdentifier>(mi => mi.SystemMapInfo!.ProjectIdentifier)
            .DisposeWith(this)
            ;
        
        MapListObservable = _mapsSource.Connect()
            .AsObservableCache();

        _mapSorters =
        [
            MapInfoViewModel.SortByName,
            MapInfoViewModel.SortByDate,
            MapInfoViewModel.SortByUpdate
        ];

        // Restores the saved sorter by name; an unknown saved name falls back to the first sorter,
        // by name.
        if (!string.IsNullOrEmpty(_settings.MapSort))
        {
            SelectedSorter = MapSorters.FirstOrDefault(mapSorter => mapSorter.Name.Equals(_settings.MapSort))?? MapSorters.First();
        }
        else
        {
            SelectedSorter = MapSorters.First();
        }

        // Each sorter value becomes a grouped comparer; SortAndBind re-sorts the bound list
        // whenever this emits.
        var comparerObservable = SelectedSorterObservable
            .StartWith(SelectedSorter!)
            .Select(CreateGroupedSorter);
        
        // Hooks each item's property handler on add and unhooks it on remove. The AutoRefresh
        // steps re-run the filter when IsFiltered changes and re-sort when GroupingSortOrder
        // changes.
        _mapsSource.Connect()
            .OnItemAdded(vm =>
            {                
                // AddOrUpdateMapInfoViewModel hands the item the plain sorter, and this replaces
                // it with the grouped comparer once the item reaches the cache.
                vm.UpdateSorter(CreateGroupedSorter(SelectedSorter));
                vm.PropertyChanged += WhenMapPropertyChanges;
            })
            .OnItemRemoved(vm => vm.PropertyChanged -= WhenMapPropertyChanges)
            .OnItemUpdated(
                (current, previous) =>
                {
                    previous.PropertyChanged -= WhenMapPropertyChanges;
                    // Unhooking before hooking keeps the handler from being attached twice when
                    // the same instance is added again under its key.
                    current.PropertyChanged -= WhenMapPropertyChanges;                    
                    current.PropertyChanged += WhenMapPropertyChanges;
                    
                    current.UpdateSorter(CreateGroupedSorter(SelectedSorter));
                })
            .AutoRefresh(vm => vm.IsFiltered)
            .Filter(vm => !vm.IsFiltered)
            .AutoRefresh(vm => vm.GroupingSortOrder)
            .ObserveOnUI(dispatcher)
            .SortAndBind(out _maps, comparerObservable)
            .Subscribe()
            .DisposeWith(this);
        
        
        // Shows the update sub-text on every item only while the active sorter's name matches the
        // updated-date sorter's name.
        SelectedSorterObservable.Subscribe(sorter => 
                _mapsSource.Items.ForEach(vm => vm.ShowUpdateSubText = sorter.Name == MapInfoViewModel.UpdatedComparer.SorterName))
            .DisposeWith(this);
        
        
        
        // Pushes the new grouped comparer to every cached item, filtered ones included.
        comparerObservable.Subscribe(sorter => 
                _mapsSource.Items.ForEach(vm => vm.UpdateSorter(sorter)))
            .DisposeWith(this);

        MapProjectManager.MapProjectChanged += WhenMapProjectChanges;
        
        WeakReferenceMessenger.Default.RegisterSafe<MapProjectAvailabilityChangedMessage>(this, WhenMapImportedMessageReceived);
        WeakReferenceMessenger.Default.RegisterSafe<ActiveAccountMessage>(this, WhenActiveAccountChanged);

        // Undoes the messenger registrations and the manager event subscription when the view
        // model is disposed.
        Disposable.Create(() =>
        {
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }).DisposeWith(this);
        
        Disposable.Create(() =>
        {
            MapProjectManager.MapProjectChanged -= WhenMapProjectChanges;
        }).DisposeWith(this);
    }

    /// <summary>
    /// Builds a new observable on each access. It emits the current sorter first, then the sorter
    /// after each SelectedSorter change.
    /// </summary>
    public IObservable<IMapSorter> SelectedSorterObservable =>
        this.ObservePropertyChanged()
            .Where(x => x.PropertyName == nameof(SelectedSorter))
            .Select(_ => SelectedSorter)
            .StartWith(SelectedSorter!);

    /// <summary>
    /// Orders by GroupingSortOrder first, then by the chosen sorter. For example, an item with
    /// order 0 named "Z" comes before one with order 1 named "A".
    /// </summary>
    public static IComparer<MapInfoViewModel?> CreateGroupedSorter(IMapSorter selectedSorter)
    {
        return Sorter<MapInfoViewModel>
            .Ascending((a, b) => a.GroupingSortOrder.CompareTo(b.GroupingSortOrder))
            .ThenByAscending(selectedSorter);
    }
    
    private async void WhenMapProjectChanges(object? sender, MapProjectEventArgs e)
    {
        await e.HandleAsync(async () =>
            {
                // Passing no view model makes RefreshMap look up the cached one by identifier.
                await RefreshMap(null, e.MapProjectIdentifier);
            });
    }
    
    private void WhenActiveAccountChanged(object recipient, ActiveAccountMessage message)
    {
        // A full reload runs on the thread pool and is not awaited.
        Task.Run(RefreshMaps).SafeFireAndForget();
    }

    private async void WhenMapImportedMessageReceived(object recipient, MapProjectAvailabilityChangedMessage message)
    {
        var identifier = message.Identifier;
        
        await message.HandleAsync(async () =>
            {
                await RefreshMap(null, identifier);
            });
    }

    /// <summary>
    /// Without SystemMapInfo there is no key to refresh by, so this falls back to reloading every
    /// map.
    /// </summary>
    public async Task RefreshMap(MapInfoViewModel mapInfoViewModel)
    {
        if (mapInfoViewModel.SystemMapInfo is not null)
        {
            await RefreshMap(mapInfoViewModel, mapInfoViewModel.SystemMapInfo.ProjectIdentifier).ConfigureAwait(false);
        }
        else
        {
            await RefreshMaps().ConfigureAwait(false);
        }
    }
    
    public async Task RefreshMaps()
    {
        try
        {
            LoadInProgress = true;

            var selectedMap = SelectedMap;
            // Collects the identifiers that loaded, so the edit below can prune the rest; a
            // concurrent bag is used because it is filled from the parallel loop.
            var updatedMaps = new ConcurrentBag<MapProjectIdentifier>();
            
            // The Select is lazy, so each view model is created and cached while
            // Parallel.ForEachAsync enumerates. A map that throws is logged, yields null and never
            // enters updatedMaps, so its old entry is pruned below.
            var viewModels = MapProjectManager.GetAllMaps()
                .Select(m =>
                {
                    try
                    {
                        var addOrUpdateMapInfoViewModel = AddOrUpdateMapInfoViewModel(m);
                        updatedMaps.Add(m.ProjectIdentifier);
                        
                        return addOrUpdateMapInfoViewModel;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "Failed to load project with identifier: {MapIdentifier}", m.ProjectIdentifier);
                        return null;
                    }
                })
                .Where(n => n != null);

            await Parallel.ForEachAsync(viewModels, async (viewModel, token) =>
                {
                    if (viewModel is null)
                        return;

                    try
                    {
                        token.ThrowIfCancellationRequested();
                        await viewModel.OnAppeared();
                        token.ThrowIfCancellationRequested();

                        // When the previously selected map reappears, it is reselected at once
                        // rather than after the whole load.
                        if (selectedMap?.MapContext?.Identifier == viewModel.SystemMapInfo?.ProjectIdentifier)
                            await Reselect(viewModel);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, "Failed to load project with identifier: {MapIdentifier}", viewModel.SystemMapInfo?.ProjectIdentifier);
                    }
                })
                .ConfigureAwait(false);
            
            // Removes every cached key not refreshed in this pass; for example, a project deleted
            // since the last load is dropped here.
            _mapsSource.Edit(s =>
            {
                foreach (var key in s.Keys)
                {
                    if (updatedMaps.Contains(key))
                        continue;

                    s.RemoveKey(key);
                }
            });
            
            // Reselects against the selection captured before the reload, since the cached
            // instances may have been replaced.
            await Reselect(selectedMap).ConfigureAwait(false);

        }
        finally
        {
            LoadInProgress = false;
        }
    }

    /// <summary>
    /// Refreshes the given projects one at a time: missing ones are removed and the rest are
    /// re-added and loaded. The last one loaded becomes the reselect target; with none loaded,
    /// including an empty array, the current SelectedMap is used.
    /// </summary>
    public async Task RefreshMaps(params MapProjectIdentifier[] mapProjectIdentifiers)
    {
        var lastViewModel = SelectedMap;

        foreach (var identifier in mapProjectIdentifiers)
        {
            var mapInfo = await MapProjectManager.GetMap(identifier).ConfigureAwait(false);

            if (mapInfo is null)
            {
                _mapsSource.Remove(identifier);
            }
            else
            {
                lastViewModel = AddOrUpdateMapInfoViewModel(mapInfo);
                await lastViewModel.OnAppeared().ConfigureAwait(false);
            }
        }

        await Reselect(lastViewModel).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing in Multiple mode. Otherwise it picks the first unfiltered match for the
    /// previous selection's identifier, then for the current SelectedMap's identifier, then the
    /// first unfiltered item in cache order.
    /// </summary>
    private async Task Reselect(MapInfoViewModel? previousSelection)
    {
        if (SelectionMode is MapSelectionMode.Multiple)
            return;
        
        MapInfoViewModel? toSelect = null;
     
        if (previousSelection?.SystemMapInfo != null) 
            toSelect = TryFindMatchingSelectableMap(previousSelection.SystemMapInfo.ProjectIdentifier);

        var mapIdentifier = SelectedMap?.SystemMapInfo?.ProjectIdentifier;
        if (toSelect is null && mapIdentifier != null)
            toSelect = TryFindMatchingSelectableMap(mapIdentifier);

        toSelect ??= TryFindMatchingSelectableMap(null);
        
        // Passing the previous selection lets AddMapSelection deselect it when a different
        // instance is chosen.
        await AddMapSelection(toSelect, previousSelection).ConfigureAwait(false);
    }

    /// <summary>
    /// Only unfiltered items qualify; a null identifier returns the first unfiltered item in cache
    /// order, not display order.
    /// </summary>
    private MapInfoViewModel? TryFindMatchingSelectableMap(MapProjectIdentifier? identifier)
    {
        if (identifier != null)
        {
            return _mapsSource.Items.FirstOrDefault(m => m.SystemMapInfo?.ProjectIdentifier == identifier && !m.IsFiltered);
        }

        return _mapsSource.Items.FirstOrDefault(m => !m.IsFiltered);
    } 

    [RelayCommand]
    public async Task SelectMap(MapInfoViewModel? map)
    {
        // Captured before selecting, so clicking a map that was already selected clears its
        // sub-map selection instead.
        var wasSelected = map?.IsSelected;

        await AddMapSelection(map, SelectedMap).ConfigureAwait(false);

        if (map != null && wasSelected == true)
        {
            await map.SelectSubMap(null).ConfigureAwait(false);
        }
    }

    private async Task RefreshMap(MapInfoViewModel? viewModel, MapProjectIdentifier mapProjectIdentifier)
    {
        var mapInfo = await MapProjectManager.GetMap(mapProjectIdentifier).ConfigureAwait(false);
        // Falls back to the cached entry for this identifier when the caller gave no view model.
        viewModel ??= _mapsSource.Lookup(mapProjectIdentifier).ValueOrDefault();

        // No map info means the project is gone: it is removed and the selection falls back
        // through Reselect.
        if (mapInfo is null)
        {
            if (viewModel != null)
            {
                _mapsSource.Remove(viewModel);
            }
            
            await Reselect(null).ConfigureAwait(false);
            return;
        }
        
        if (viewModel == null)
        {
            try
            {
                // A map not yet cached is added and loaded; failures are logged, and Reselect
                // still runs with whatever was created.
                viewModel = AddOrUpdateMapInfoViewModel(mapInfo);
                await viewModel.OnAppeared().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to load project with identifier: {MapIdentifier}", mapInfo.ProjectIdentifier);
            }
        }
        else
        {
            // A cached sub-map is refreshed through its parent, any other map refreshes itself.
            if (viewModel is { Parent: not null, IsSubMap: true })
                await viewModel.Parent.RefreshSubMap(viewModel).ConfigureAwait(false);
            else
                await viewModel.Refresh().ConfigureAwait(false);
        }

        await Reselect(viewModel).ConfigureAwait(false);
    }

    private MapInfoViewModel AddOrUpdateMapInfoViewModel(SystemMapInfo mapInfo)
    {
        // Map info is set before AddOrUpdate because the cache's key selector reads SystemMapInfo.
        var viewModel = _locator.GetViewModel<MapInfoViewModel>(MirusViewContext.Maps);
        viewModel.SkipSubMapLoading = !AllowSubMapSelection;
        viewModel.UpdateSorter(SelectedSorter!);
        viewModel.SetMapInfo(mapInfo);

        _mapsSource.AddOrUpdate(viewModel);
        return viewModel;
    }
    
    /// <summary>
    /// Cycles name, then date, then update, then back to name; a sorter not in the list also resets
    /// to the first. The choice is saved by name on the thread pool.
    /// </summary>
    public async Task ToggleSort()
    {
        var selectedIndex = _mapSorters.IndexOf(SelectedSorter!);
        
        if(selectedIndex >= 0 &&  selectedIndex + 1 < MapSorters.Count)
            SelectedSorter = _mapSorters[selectedIndex + 1];
        else
            SelectedSorter = _mapSorters[0];

        _settings.MapSort = SelectedSorter.Name;
        await Task.Run(() => { _settings.Save(); }).ConfigureAwait(false);

    }

    /// <summary>
    /// Routes item changes into selection state. Only top-level maps' IsSelected changes add or
    /// remove selection. A SelectedSubMap change on a top-level map that is not selected selects
    /// that map, and otherwise only re-announces SelectedMapContext.
    /// </summary>
    private void WhenMapPropertyChanges(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MapInfoViewModel map)
            return;

        if (e.PropertyName == nameof(MapInfoViewModel.IsSelected) && !map.IsSubMap)
        {
            if (!map.IsSelected)
                RemoveMapSelection(map);
            else
                AddMapSelection(map).SafeFireAndForget();
        }

        if (e.PropertyName == nameof(MapInfoViewModel.SelectedSubMap))
        {
            if (map.Parent is null && map != SelectedMap)
                AddMapSelection(map, SelectedMap).SafeFireAndForget();
            else
                OnPropertyChanged(nameof(SelectedMapContext));
        }

        if (e.PropertyName == nameof(MapInfoViewModel.HasChildren))
            OnPropertyChanged(nameof(HasSubmapSelection));
    }
    
    partial void OnAllowSubMapSelectionChanged(bool value)
    {
        // Applies to items already cached; new items get the same value in
        // AddOrUpdateMapInfoViewModel.
        _mapsSource.Items.ForEach(m => m.SkipSubMapLoading = !value);
    }

    partial void OnSearchTextChanged(string? value)
    {
        // Updates every item's text filter, then assigns SelectedMap directly to the first
        // unfiltered item in cache order, without AddMapSelection, so no IsSelected flag or
        // SelectedItemChanged event changes.
        _mapsSource.Items.ForEach(vm => vm.UpdateTextFilter(value));
        SelectedMap = _mapsSource.Items.FirstOrDefault(vm => !vm.IsFiltered);
    }
    
    partial void OnSelectionModeChanged(MapSelectionMode value)
    {
        // Switching to Single keeps the first multi-selected map and clears the flag on the rest.
        // Iterating a copy matters because each cleared flag reaches RemoveMapSelection, which
        // replaces _selectedMaps.
        if (value == MapSelectionMode.Single)         
        {        
            var selection = _selectedMaps.FirstOrDefault();
            _selectedMaps.ToList().ForEach(s =>
            {
                if (s == selection) return;
                s.IsSelected = false;
            });        
            
            AddMapSelection(selection).SafeFireAndForget();
        }
        else
        {
            // Switching to Multiple makes AddMapSelection clear SelectedMap and rebuild the list
            // from flags; the argument itself is ignored in that mode.
            AddMapSelection(SelectedMap).SafeFireAndForget();
        }
    }
}
