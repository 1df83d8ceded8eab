/*
 * Backs the map selection dialog. It wraps a single-selection map list and lets the user add a new
 * map. On Ok it either downloads a map that is not local, or hides the dialog with the chosen map
 * written to the message. OK is enabled only while not busy and with a map selected. The list's
 * selection event re-checks OK, and IsBusy changes re-check both OK and Add. Each time the screen
 * appears, the previous result is cleared and the list is refreshed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Storage;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using ELBELIA.Alta.Storage.System;

namespace ELBELIA.Alta.ViewModels.Maps;

[Injectable(InjectAs.Transient)]
public sealed partial class MapSelectionViewModel : ScreenViewModel<MapSelectionMessage>
{
   private readonly IAsyncDispatcher _dispatcher;
   private readonly IMapProjectManager _mapProjectManager;

   public MapSelectionViewModel(IMapProjectManager mapProjectManager, IAsyncDispatcher dispatcher, IViewModelLocator locator, ILogger<MapSelectionViewModel> logger) : base(logger)
   {
      _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
      _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

      // The list comes from the locator under the Maps context and is limited to one selection,
      // matching the single MapContext result.
      MapsList = locator.GetViewModel<MapListViewModel>(MirusViewContext.Maps);
      MapsList.SelectionMode = MapSelectionMode.Single;
      // Removed again in Dispose, so the list's event does not keep this transient view model
      // reachable.
      MapsList.SelectedItemChanged += WhenSelectedItemChanges;
   }

   /// <summary>
   /// If true, users can select sub-maps.
   /// If false, users can select parent maps containing sub-maps.
   /// </summary>
   public bool AllowSubMapSelection
   {
      get => MapsList.AllowSubMapSelection;
      set => MapsList.AllowSubMapSelection = value;
   }

   /// <summary>
   /// Backing view model for the maps list, to be shown in the view
   /// </summary>
   public MapListViewModel MapsList { get; }

   public override async Task OnAppeared(MapSelectionMessage message)
   {
      await base.OnAppeared(message);

      // Clearing the result means a dialog closed without a successful Ok reports null, the cancel
      // value on the message.
      message.SelectedMapContext = null;

      await MapsList.RefreshMaps();
   }

   protected override void Dispose(bool disposing)
   {
      base.Dispose(disposing);

      // Only explicit disposal unhooks the list event; the finalizer path returns early.
      if (!disposing)
      {
         return;
      }

      MapsList.SelectedItemChanged -= WhenSelectedItemChanges;
   }

   private void WhenSelectedItemChanges(object sender, EventArgs e)
   {
      // OK depends on MapsList.SelectedMap, which the command cannot observe itself, so its
      // CanExecute is re-evaluated on each selection change.
      OkCommand.InvalidateCanExecute();
   }

   [RelayCommand]
   private Task Close()
   {
      // Hides without setting a result, so SelectedMapContext stays null.
      return Message.TryHide();
   }

   [ObservableProperty]
   [NotifyCanExecuteChangedFor(nameof(AddNewMapCommand))]
   [NotifyCanExecuteChangedFor(nameof(OkCommand))]
   private bool _isBusy;

   private bool CanAddNewMap() => !IsBusy;

   [RelayCommand(CanExecute = nameof(CanAddNewMap))]
   private Task AddNewMap()
   {
      // IsBusy is set through the dispatcher after the new-map screen shows and cleared after it
      // hides. This disables Add and OK in between.
      return new NewMapMessage(_mapProjectManager.ActiveUser)
         .AfterShown(_ => _dispatcher.Invoke(() => IsBusy = true))
         .AfterHidden(async message =>
         {
            try
            {
               // Refreshes for the new project identifiers plus the first item of each new sub-map
               // pair, deduplicated by Union; e.g. {A} and {(A,s1),(B,s2)} give {A,B}.
               await MapsList.RefreshMaps(
                  message.NewMapProjectIdentifiers.Union(message.NewSubMapIdentifiers.Select(s => s.Item1)).ToArray()
               );
            }
            finally
            {
               // The finally clears IsBusy even if the refresh throws, so neither command stays
               // disabled.
               _dispatcher.Invoke(() => IsBusy = false);
            }
         })
         .Show();
   }

   private bool CanSelectOk()
   {
      return !IsBusy && MapsList.SelectedMap != null;
   }

   [RelayCommand(CanExecute = nameof(CanSelectOk))]
   private async Task Ok()
   {
      try
      {
         var mapToSelect = MapsList.SelectedMap;

         if (mapToSelect?.SystemMapInfo != null)
         {
            // A map that is not local is opened to fetch it, and the list is refreshed for that
            // project. The dialog stays open, and the handle is disposed when this branch ends.
            if (!mapToSelect.IsAvailableLocally)
            {
               // The selected map is not yet local. We need to download it first
               var projectIdentifier = mapToSelect.SystemMapInfo.ProjectIdentifier;
               using var projectHandle = await _mapProjectManager.OpenMapProject(projectIdentifier, SubMapIdentifier.None);

               await MapsList.RefreshMaps([mapToSelect.SystemMapInfo.ProjectIdentifier!]);
            }
            else
            {
               // Selected map is local, close the backing view to finish making the selection.
               await Message.TryHide(m =>
               {
                  // The result is read from the list inside the hide callback; with no system map
                  // it stays null, as for cancel.
                  if (MapsList.SelectedMapContext?.SystemMapInfo != null)
                  {
                     m.SelectedMapContext = new MapSelectionMessage.MapContext(
                        MapsList.SelectedMapContext.SystemMapInfo,
                        MapsList.SelectedMapContext.SubMapInfo);
                  }
               });
            }
         }
      }
      catch (OperationCanceledException)
      {
         // Expected
      }
      catch (Exception ex)
      {
         // Other failures are only logged and the dialog stays open; cancellation is swallowed
         // without logging.
         Logger.LogError(ex, "An error occurred while selecting a map");
      }
   }
}
