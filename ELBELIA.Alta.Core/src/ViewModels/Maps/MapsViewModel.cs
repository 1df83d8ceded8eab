/*
 * Drives the maps screen by wrapping a map list view model taken from the locator, turning its
 * selection into flags and a description text, and exposing commands to add, copy, delete, export,
 * sort and view maps. Selection events from the list and changes to IsBusy both go through
 * InvalidateCommands, which re-raises the selection flags and re-queries the CanExecute of the
 * listed commands. The add and copy dialogs set IsBusy when shown and clear it in a finally block
 * once hidden, after refreshing either the whole list or only the affected projects. The list
 * event handlers are attached in the constructor and detached in Dispose.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Messaging;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Plugins.Licensing;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Services;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ELBELIA.Alta.ViewModels.Maps;

[Injectable(InjectAs.Transient)]
public partial class MapsViewModel : ScreenViewModel<MapsMessage>
{
    /// <summary>
    /// Upper bound on the length of a copied map name, enforced by AppendSafeCopy.
    /// </summary>
    private const int MaximumMapNameLength = 50;

    private readonly IMapProjectManager _mapProjectManager;
    private readonly IPluginRegistryServiceFacade<IMapButtonProvider> _mapManagementServiceFacade;
    private readonly IPluginLicenseManager _mirusLicenseManager;

    /// <summary>
    /// Text for the single selected item, rebuilt in MapsViewModelSelectedItemChanged and reset to
    /// empty when nothing is selected.
    /// </summary>
    [ObservableProperty]
    private string _description;
    /// <summary>
    /// True while the add or copy dialog is open; its generated change hook re-evaluates command
    /// availability, so CanAddNewMap, CanDeleteMap, CanCopyMap and CanExportMap turn false during
    /// that time.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    public MapsViewModel(IMapProjectManager mapProjectManager,
        IPluginRegistryServiceFacade<IMapButtonProvider> mapManagementServiceFacade, IViewModelLocator locator, 
        IPluginLicenseManager mirusLicenseManager, ILogger<MapsViewModel> logger) : base(logger)
    {
        // The list view model is resolved for the Maps view context, and both selection events are
        // routed here so that flags and commands follow the list; Dispose removes these
        // subscriptions.
        MapsListViewModel = locator.GetViewModel<MapListViewModel>(MirusViewContext.Maps);
        MapsListViewModel.SelectedItemChanged += MapsViewModelSelectedItemChanged;
        MapsListViewModel.SelectedItemsChanged += MapsViewModelSelectedItemsChanged;
        _mirusLicenseManager = mirusLicenseManager ??
                         throw new ArgumentNullException(nameof(mirusLicenseManager));
        _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
        _mapManagementServiceFacade = mapManagementServiceFacade ?? throw new ArgumentNullException(nameof(mapManagementServiceFacade));
        // Starts empty so the description binding shows nothing until a map is selected.
        Description = string.Empty;
        TitleBarMessage.SetTitleBar(Resource.MapsScreenViewModel_MapsScreenViewModel_Maps);
    }

    /// <summary>
    /// Source of every selection flag below: a single selection needs a context item and either no
    /// multi-selection or a multi-selection holding only that same map.
    /// </summary>
    public MapListViewModel MapsListViewModel { get; }

    /// <summary>
    /// True if only single item is selected
    /// </summary>
    public bool HasSingleSelection => MapsListViewModel is { SelectedMapContext: not null } &&
                                      (MapsListViewModel.SelectedMaps.Count == 0 ||
                                       MapsListViewModel.SelectedMaps.Count == 1 &&
                                       MapsListViewModel.SelectedMap == MapsListViewModel.SelectedMaps[0]);

    /// <summary>
    /// True if more than one item is selected
    /// </summary>
    public bool HasMultiSelection => MapsListViewModel.SelectedMaps.Count > 1;

    /// <summary>
    /// True if either singel or multi-select items is selected
    /// </summary>
    public bool HasSelection => HasSingleSelection || HasMultiSelection;

    /// <summary>
    /// True if the selection contains a submap
    /// </summary>
    public bool HasSubmapSelection => MapsListViewModel is { SelectedMapContext.IsSubMap: true } ||
                                      MapsListViewModel.SelectedMaps.Any(s => s.IsSubMap);

    /// <summary>
    /// On every appearance the view context switches to Maps, the title is reset, the search text
    /// is cleared and then all maps are reloaded, in that order.
    /// </summary>
    public override async Task OnAppeared(MapsMessage message)
    {
        await base.OnAppeared(message);
        await ViewContextHub.ChangeViewContextAsync(this, MirusViewContext.Maps);
        TitleBarMessage.SetTitleBar(Resource.MapsScreenViewModel_MapsScreenViewModel_Maps);
        MapsListViewModel.SearchText = string.Empty;
        await MapsListViewModel.RefreshMaps();
    }

    /// <inherit />
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Handlers are detached only on explicit disposal, not on the finalizer path.
        if (!disposing) return;
        MapsListViewModel.SelectedItemChanged -= MapsViewModelSelectedItemChanged;
        MapsListViewModel.SelectedItemsChanged -= MapsViewModelSelectedItemsChanged;
    }

    /// <summary>
    /// Keeps command availability in step with IsBusy.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => InvalidateCommands();

    void MapsViewModelSelectedItemChanged(object sender, SelectedMapChangedEventArgs e)
    {
        // A non-null new item rebuilds Description; a null item clears it.
        if (e.NewSelectedItem is not null)
        {
            var selectedItem = e.NewSelectedItem;
            // Joins display name, description and long-form creation date, then adds the parent
            // map name and id for a submap or just the file location id otherwise; a null
            // CreationDate gives a null argument, which string.Format renders as empty.
            Description = string.Format(CultureInfo.CurrentCulture, Resource.MapsScreenViewModel_MapsViewModelSelectedItemChanged_,
                e.NewSelectedItem.DisplayName, e.NewSelectedItem.Description, e.NewSelectedItem.CreationDate?.ToLongDateString()) +
                          (selectedItem.IsSubMap
                              ? string.Format(CultureInfo.CurrentCulture, Resource.PartenMapAndFileLocation,
                                  selectedItem.SystemMapInfo?.ProjectIdentifier.Name, selectedItem.SystemMapInfo?.ProjectIdentifier.Id)
                              : string.Format(CultureInfo.CurrentCulture, Resource.FileLocation_0, selectedItem.SystemMapInfo?.ProjectIdentifier.Id));
        }
        else
        {
            Description = string.Empty;
        }
        // Runs for both branches, so clearing the selection also disables the selection-dependent
        // commands.
        InvalidateCommands();
    }

    void MapsViewModelSelectedItemsChanged(object sender, SelectedMapsChangedEventArgs e)
    {
        InvalidateCommands();
    }

    /// <summary>
    /// Makes room for the copy suffix by trimming the source name. If the format adds k characters
    /// besides its placeholder and k is 9, a 48-character name gives extraLength 48 + 9 - 50 = 7,
    /// so the name is cut to 41 characters and the result is exactly 50. Names that already fit are
    /// left as they are.
    /// </summary>
    public static string AppendSafeCopy(string mapName)
    {
        // AppendCopyFormat is a format string duplicating the old behavior of adding " - " and
        // then the map name. To make sure we have space when adding the copied name, we need to check if
        // the two together are too long first. Truncate the source map name if they don't fit.
        var extraLength = mapName.Length + Resource.AppendCopyFormat.Replace("{0}", string.Empty).Length - MaximumMapNameLength;
        if (extraLength > 0)
            mapName = mapName[..^extraLength];

        // At this point we should actually have room
        return string.Format(CultureInfo.CurrentCulture, Resource.AppendCopyFormat, mapName);
    }

    /// <summary>
    /// Called from both selection handlers and the IsBusy hook; raises the four selection flags
    /// first, then re-queries each command, so bound controls and CanExecute checks see the current
    /// selection.
    /// </summary>
    private void InvalidateCommands()
    {
        // Selection
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasSingleSelection));
        OnPropertyChanged(nameof(HasMultiSelection));
        OnPropertyChanged(nameof(HasSubmapSelection));
        // Commands
        AddNewMapCommand.InvalidateCanExecute();
        CopyMapCommand.InvalidateCanExecute();
        RequestDeleteMapCommand.InvalidateCanExecute();
        ExportMapCommand.InvalidateCanExecute();
        ToggleSortCommand.InvalidateCanExecute();
        ViewMapCommand.InvalidateCanExecute();
    }

    private async Task DeleteMap(MapInfoViewModel mapToDelete)
    {
        // A map with no SystemMapInfo has no project identifier to delete.
        if (mapToDelete.SystemMapInfo is null)
        {
            throw new InvalidOperationException("There was no map to delete");
        }

        // Each enabled plugin service that implements IMapManagementService is notified in turn
        // before the project itself is deleted.
        foreach (var mapService in _mapManagementServiceFacade.EnabledServiceInterfaces.OfType<IMapManagementService>())
        {
            var preventDelete = false;
            await mapService.OnDeleteMap(mapToDelete, ref preventDelete);
        }

        // Deletes by project identifier, then refreshes that identifier so the list reflects the
        // removal.
        await _mapProjectManager.DeleteMap(mapToDelete.SystemMapInfo.ProjectIdentifier);
        // Refreshing the deleted project drops it from the list; the selection then goes to the
        // first remaining map, or to null when the list is empty.
        await MapsListViewModel.RefreshMaps(mapToDelete.SystemMapInfo.ProjectIdentifier);
        IsBusy = false;
    }

    [RelayCommand]
    private Task ToggleSort() => MapsListViewModel.ToggleSort();

    /// <summary>
    /// Adding a map only depends on no dialog being open.
    /// </summary>
    public bool CanAddNewMap() => !IsBusy;

    /// <summary>
    /// Opens the new-map dialog for the active user; once it is hidden, the list is refreshed and,
    /// if the selected project received a new submap, that submap is selected.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddNewMap))]
    public async Task AddNewMap() => await new NewMapMessage(_mapProjectManager.ActiveUser)
        .AfterShown(_ => IsBusy = true)
        .AfterHidden(async message =>
        {
            try
            {
                // A full reload ends the handler early, so the submap selection below is skipped.
                if (message.RefreshAllMaps)
                {
                    await MapsListViewModel.RefreshMaps().ConfigureAwait(false);
                    return;
                }
                // Determine the project identifiers to refresh
                await MapsListViewModel.RefreshMaps([.. message.NewMapProjectIdentifiers.Union(message.NewSubMapIdentifiers.Select(s => s.MapProject))]).ConfigureAwait(false);
                // Grab the selected project
                var selectedProjectIdentifier = MapsListViewModel.SelectedMap?.SystemMapInfo?.ProjectIdentifier;
                // NewSubMapIdentifiers holds tuples, so FirstOrDefault returns a default tuple
                // when nothing matches, and its NewSubMap is then null. That null is what
                // skips the sub-map selection below.
                var newSelectSubMap = selectedProjectIdentifier is null ? null : message.NewSubMapIdentifiers.FirstOrDefault(si => si.MapProject == selectedProjectIdentifier).NewSubMap;
                // Only reached when the selected project has a matching new submap.
                if (newSelectSubMap is not null)
                {
                    // Falling back to Task.CompletedTask means a null selected map awaits nothing
                    // rather than awaiting a null task.
                    await (MapsListViewModel.SelectedMap?.TrySelectSubMap(newSelectSubMap) ?? Task.CompletedTask);
                }
            }
            finally
            {
                // Clearing IsBusy in finally re-enables the commands even if a refresh throws.
                IsBusy = false;
            }
        }).Show().ConfigureAwait(false);

    /// <summary>
    /// Deletion needs an idle screen and a single or multiple selection.
    /// </summary>
    public bool CanDeleteMap() => !IsBusy && HasSelection;

    /// <summary>
    /// The list of maps is captured before the confirmation is shown and passed to the Yes action,
    /// so the maps deleted are the ones selected when the request was made; without a
    /// multi-selection it falls back to the context item.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteMap))]
    public async Task RequestDeleteMap()
    {
        // Determine all the selected maps
        var mapsToDelete = MapsListViewModel.SelectedMaps.Count >= 1
            ? MapsListViewModel.SelectedMaps.ToList() 
            : [MapsListViewModel.SelectedMapContext!];

        // With three maps selected the message uses the first map's name and the count 2 for the
        // others; otherwise it shows the context item's name.
        var selectedMapName = MapsListViewModel.SelectedMaps.Count > 1
            ? string.Format(Resource.MapsScreenViewModel_DeleteMap__0__and__1__others, MapsListViewModel.SelectedMaps.First().DisplayName,
                MapsListViewModel.SelectedMaps.Count - 1)
            : MapsListViewModel.SelectedMapContext?.DisplayName;

        // Ask the user for confirmation
        await UserNotification
            .ShowWarning(string.Format(CultureInfo.CurrentCulture, Resource.MapsScreenViewModel_DeleteMap_You_are_about_to_delete_a_map___0_____This_cannot_be_undone___Are_you_sure_you_want_to_continue_,
                    selectedMapName), Resource.HarvestViewModel_HandleNotifications_Are_you_sure_,
                NotificationAction.ForAction(() => ProceedWithMapDeletion(mapsToDelete), Resource.Yes_Button_Text, true), 
                NotificationAction.NoOp(Resource.No_Button_Text))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Processes the deletion of maps from a list of MapInfoViewModel objects.
    /// </summary>
    /// <param name="maps">A list of MapInfoViewModel objects representing the maps to be deleted.</param>
    private async Task ProceedWithMapDeletion(List<MapInfoViewModel> maps)
    {
        // An empty list returns at once; one map is deleted directly; two or more are deleted one
        // after another, each being deselected once its deletion finishes.
        switch (maps.Count)
        {
            case <= 0: 
                return;
            case < 2:
                await DeleteMap(maps[0]).ConfigureAwait(false);
                break;
            default:
            {
                foreach (var map in maps)
                {
                    await DeleteMap(map).ConfigureAwait(false);
                    map.IsSelected = false;
                }

                break;
            }
        }
    }

    /// <summary>
    /// Copying needs one top-level map; submaps are excluded by HasSubmapSelection.
    /// </summary>
    public bool CanCopyMap() => !IsBusy && HasSingleSelection && !HasSubmapSelection;

    [RelayCommand]
    private async Task RefreshMaps() => await MapsListViewModel.RefreshMaps().ConfigureAwait(false);

    /// <summary>
    /// Uses the already loaded MapInfo when present and otherwise reads it from storage; a null
    /// result means GetMapInfo has already shown an error, so the dialog is not opened.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyMap))]
    private async Task CopyMap()
    {
        // Grab the map info
        var mapToCopy = MapsListViewModel.SelectedMapContext ?? throw new InvalidOperationException("There wasn't a selected map to copy");
        if (mapToCopy.SystemMapInfo is null)
        {
            throw new InvalidOperationException("There map selected to copy is missing map info");
        }
        // Get the map info for the view model (should be loaded)
        var mapInfo = mapToCopy.MapInfo ?? await GetMapInfo(mapToCopy.SystemMapInfo.ProjectIdentifier).ConfigureAwait(false);
        if (mapInfo is null)
        {
            return;
        }
        // Show the new map dialog
        await new NewMapMessage(mapToCopy.SystemMapInfo.ProjectIdentifier, mapInfo, _mapProjectManager.ActiveUser)
            .AfterShown(_ => IsBusy = true)
            .AfterHidden(async message =>
            {
                try
                {
                    // Refreshes either every map or only the projects that the dialog reports as
                    // new, including the parent projects of new submaps.
                    if (message.RefreshAllMaps)
                        await MapsListViewModel.RefreshMaps();
                    else
                        await MapsListViewModel.RefreshMaps([.. message.NewMapProjectIdentifiers.Union(message.NewSubMapIdentifiers.Select(s => s.MapProject))]);
                }
                finally
                {
                    IsBusy = false;
                }
            }).Show().ConfigureAwait(false);
    }

    /// <summary>
    /// Export also needs the licence manager to enable the CanExportMap feature.
    /// </summary>
    public bool CanExportMap() => !IsBusy && _mirusLicenseManager.IsFeatureEnabled("CanExportMap") &&
                                  HasSelection;

    [RelayCommand(CanExecute = nameof(CanExportMap))]
    private async Task<ExportMapMessage?> ExportMap()
    {
        // We don't actually use the SelectedMapContext. Instead we export the multi-selection list
        if (MapsListViewModel.SelectedMaps.Count < 1 && MapsListViewModel.SelectedMapContext == null)
        {
            throw new InvalidOperationException("The export couldn't find any selected maps");
        }

        // The multi-selection list is exported when it is not empty; otherwise the single context
        // item is wrapped in a one-element list.
        return await ExportMapViewModel.Show(MapsListViewModel.SelectedMaps.Count > 0 
            ? MapsListViewModel.SelectedMaps 
            : [MapsListViewModel.SelectedMapContext!]).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the project at its top level (SubMapIdentifier.None), reads its info and disposes the
    /// access through using; an ArgumentException is shown as a copy failure and turned into null,
    /// while other exceptions reach the caller.
    /// </summary>
    private async Task<MapInfo?> GetMapInfo(MapProjectIdentifier mapProjectIdentifier)
    {
        try
        {
            using var mapAccess =
                await MapsListViewModel.MapProjectManager.OpenMapProject(mapProjectIdentifier, SubMapIdentifier.None)
                    .ConfigureAwait(false);
            return await mapAccess.Storage.GetMapInfo().ConfigureAwait(false);
        }
        catch (ArgumentException e)
        {
            await UserNotification.ShowError(e.Message, Resource.MapsScreenViewModel_CopySelectedMap_Copy_Failed).ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>
    /// Viewing depends only on having a single selection, not on IsBusy.
    /// </summary>
    private bool CanViewMap()
    {
        return HasSingleSelection;
    }

    [RelayCommand(CanExecute = nameof(CanViewMap))]
    private async Task ViewMap()
    {
        try
        {
            if (MapsListViewModel.SelectedMapContext == null) return;
            // Prepare the plot selector message
            var plotSelectorMessage = new PlotSelectorMessage(MapsListViewModel.SelectedMapContext.IsSubMap ? null : new PlotPosition(1, 1));
            // The deactivate hook is registered before the map is activated, so closing the
            // selector always releases the active map.
            plotSelectorMessage.AfterHidden(_ => _mapProjectManager.DeactivateMap());
            // Activate the selected map
            await _mapProjectManager.ActivateMap(MapsListViewModel.SelectedMapContext.SystemMapInfo!.ProjectIdentifier,
                MapsListViewModel.SelectedMapContext.SubMapInfo?.Identifier ?? SubMapIdentifier.None).ConfigureAwait(continueOnCapturedContext: false);
            // Show the plot selector message
            await plotSelectorMessage.Show().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Any failure while activating or showing the map is logged and then reported to the
            // user together with the exception message.
            Logger.LogError(e);
            await UserNotification.ShowError(Resource.MapsScreenViewModel_ViewSelectedMap_Could_not_display_map__ + e.Message,
                Resource.MapsScreenViewModel_ViewSelectedMap_Error_Opening_Map);
        }
    }
}
