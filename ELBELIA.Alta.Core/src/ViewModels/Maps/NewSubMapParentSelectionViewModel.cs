/*
 * Lets the user pick which map a new sub-map belongs to. It takes the map list view model from the
 * Maps context, turns off sub-map selection on it, and binds its map stream, sorted by the list's
 * current sorter, into a collection updated on the UI dispatcher. Selection goes through the
 * shared list, and its change event refreshes SelectedMap and the Next command. Next runs only
 * with a selection. It either makes a remote map available locally and stays on this screen, or
 * opens the create screen for the chosen map.
 */
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;

namespace ELBELIA.Alta.ViewModels.Maps;

[Injectable(InjectAs.Transient)]
public partial class NewSubMapParentSelectionViewModel : ScreenViewModel<NewSubMapParentSelectionMessage>, IMapList
{
    /// <summary>
    /// Sorted view of the shared list's maps, filled by the binding in the constructor.
    /// </summary>
    private readonly ReadOnlyObservableCollection<MapInfoViewModel> _filteredMaps;
    private readonly MapListViewModel _mapList;

    public NewSubMapParentSelectionViewModel(IViewModelLocator viewModelLocator, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(viewModelLocator);

        _mapList = viewModelLocator.GetViewModel<MapListViewModel>(MirusViewContext.Maps)!;
        // Sub-map selection is turned off here so the choice is among maps only.
        _mapList.AllowSubMapSelection = false;
        _mapList.SelectedItemChanged += WhenSelectedItemChanged;
        // Updates are moved to the UI thread and re-sorted whenever the selected sorter emits; the
        // subscription is disposed with this view model.
        _mapList.MapListObservable.Connect()
            .ObserveOnUI(dispatcher)
            .SortAndBind(out _filteredMaps, _mapList.SelectedSorterObservable)
            .Subscribe().DisposeWith(this);
    }

    public System.Collections.Generic.IReadOnlyList<MapInfoViewModel> Maps => _filteredMaps;
    IRelayCommand<MapInfoViewModel?> IMapList.SelectMapCommand => SelectMapCommand;

    public MapInfoViewModel? SelectedMap => _mapList.SelectedMap;

    public Task RefreshMaps()
    {
        return _mapList.RefreshMaps();
    }

    [RelayCommand]
    public Task SelectMap(MapInfoViewModel? map)
    {
        return _mapList.SelectMap(map);
    }

    private void WhenSelectedItemChanged(object? sender, SelectedMapChangedEventArgs e)
    {
        OnPropertyChanged(nameof(SelectedMap));
        // The selection decides whether Next can run, so its state is re-checked on every change.
        NextCommand.InvalidateCanExecute();
    }

    public override async Task OnAppearing(NewSubMapParentSelectionMessage message)
    {
        await base.OnAppearing(message);
        message.Header = Resource.SubmapOf;
        // The hosting message shows this screen's Next command in its own chrome.
        message.NextCommand = NextCommand;
    }

    public override async Task OnAppeared(NewSubMapParentSelectionMessage message)
    {
        await base.OnAppeared(message);
        // The list is reloaded each time the screen appears, and the selection may change, so the
        // property and Next are refreshed after it.
        await _mapList.RefreshMaps();
        OnPropertyChanged(nameof(SelectedMap));
        NextCommand.InvalidateCanExecute();
    }

    private bool CanGoNext()
    {
        return _mapList.SelectedMap is not null;
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task Next()
    {
        // Cancellation is ignored silently; any other failure is logged and not rethrown, so the
        // command itself never faults.
        try
        {
            MapInfoViewModel? selectedMapInfo = _mapList.SelectedMap;

            if (selectedMapInfo?.SystemMapInfo is not null)
            {
                // A map not yet on the device is opened once with progress shown, which makes it
                // available. An availability message is then sent, and the method returns without
                // moving on, so the user presses Next again.
                if (!selectedMapInfo.IsAvailableLocally)
                {
                    await using ProgressMessage progressMessage = await ProgressMessage.ShowAsync();

                    MapProjectIdentifier projectIdentifier = selectedMapInfo.SystemMapInfo.ProjectIdentifier;
                    // The storage handle is only needed to trigger the open and is disposed right
                    // after the notification.
                    using (IMapStorageAccess mapStorageAccess = await _mapList.MapProjectManager.OpenMapProject(projectIdentifier, SubMapIdentifier.None, progressMessage))
                    {
                        await WeakReferenceMessenger.Default.Send(new MapProjectAvailabilityChangedMessage(projectIdentifier));
                    }

                    return;
                }

				// The create screen receives the chosen map and the user account carried by this
				// screen's message.
				await new NewMapCreateMessage(selectedMapInfo.SystemMapInfo, Message.UserAccount).Show();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            Logger.LogError(exception, "An error occurred while selecting a map");
        }
    }
}
