/*
 * A lightbox screen hosting a spatial grid screen on which the user picks a plot in the current
 * map or sub map; the pick is written into the screen message when it closes. OnAppearing gets or
 * reuses the grid, subscribes to its property changes and forwards the appearing call. OnAppeared
 * then forwards its own call, sets the map or sub map name and selects the first plot. Grid
 * property changes re-evaluate whether the select and export commands can run, and the
 * disappearing, disappeared and dispose calls are passed on to the grid before the base class
 * handles them.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
///    Allows the user to see a list of plots and select one.
/// </summary>
[Injectable(InjectAs.Transient)]
public sealed partial class PlotSelectorViewModel(IMapStorageAccess storageAccess, IViewModelLocator viewModelLocator) : ScreenViewModel<PlotSelectorMessage>
{
   public const string SelectedPlotKey = "selectedPlot";

   private readonly IMapStorageAccess _storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
   private readonly IViewModelLocator _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));

   [ObservableProperty]
   private string _mapName;

   [ObservableProperty]
   private Spatial.SpatialScreenViewModel _spatialScreen;

   /// <summary>
   /// Null outside a sub map; filled in OnAppeared and used for the sub-map bounds checks and the
   /// export options.
   /// </summary>
   private SubMapInfo _subMapInfo;

   /// <summary>
   /// Stricter than CanSelectPlot: it also refuses while the grid reports a row or range input
   /// error.
   /// </summary>
   public bool CanOkBeSelected()
   {
      if (SpatialScreen.SelectedPlot == null)
         return false;

      // don't allow selecting outside of a submap
      if (SubMapInfo.IsOutSideSubMap(SpatialScreen.SelectedPlot, _subMapInfo))
         return false;

      if (SpatialScreen.RangeHasError || SpatialScreen.RowHasError)
         return false;

      return true;
   }
   public bool CanSelectPlot()
   {
      // if we have plot in our hand return true elase false
      return SpatialScreen?.SelectedPlot != null && !SubMapInfo.IsOutSideSubMap(SpatialScreen.SelectedPlot, _subMapInfo);
   }
   public override async Task OnAppeared(PlotSelectorMessage message)
   {
      await base.OnAppeared(message);

      // A reshow that keeps the same plot forces a full redraw of the grid.
      if (message.IsReshow && message.SelectedPlot == SpatialScreen.SelectedPlot)
      {
         await SpatialScreen.InvalidateAll();
      }

      // Cleared first so a sub map from an earlier showing does not linger once the context is
      // back to the whole map.
      _subMapInfo = null;

      MapInfo mapInfo = await _storageAccess.CachedStorage.GetMapInfo();

      await SpatialScreen.OnAppeared(SpatialScreen.Message);

      // Not in a sub map
      if (_storageAccess.MapContext.SubMapContext == null)
      {
         MapName = mapInfo.Name;
         if (message.SelectedPlot == null)
         {
            // With no plot passed in, selection starts at row 1, range 1.
            await SpatialScreen.SelectPlot(new PlotPosition(1, 1));
         }
         else
         {
            await SpatialScreen.SelectPlot(message.SelectedPlot);
         }
      }
      else
      {
         // In a sub map
         _subMapInfo = await _storageAccess.CachedStorage.GetSubMapInfo(_storageAccess.MapContext.SubMapContext.Identifier);
         // Reloads the sub map by its own identifier; if the result differs, the showing fails
         // with the sub map and map names.
         var subMapInfo = await _storageAccess.CachedStorage.GetSubMapInfo(_subMapInfo.Identifier);

         if (subMapInfo != _subMapInfo)
         {
            throw new InvalidOperationException(string.Format(Properties.Resource.PlotSelectorViewModel_OnLightboxLoad_Submap__0__does_not_exist_in_map__1_, _subMapInfo.Name, mapInfo.Name));
         }

         MapName = _subMapInfo.Name;

         // if the plot is in sub map, select the plot else select the start plot of submap
         if (message.SelectedPlot is not null && !GridSpatial.IsOutSideSubMap(new PlotKey(message.SelectedPlot), _storageAccess.MapContext.SubMapContext))
         {
            await SpatialScreen.SelectPlot(message.SelectedPlot);
         }
         else
         {
            await SpatialScreen.SelectPlot(_subMapInfo.StartPlotPosition);
         }
      }
   }

   /// <inheritdoc/>
   public override async Task OnAppearing(PlotSelectorMessage message)
   {
      await base.OnAppearing(message);
      // Reused if already set, otherwise resolved for the current view context; it must exist
      // before OnAppeared, which dereferences it.
      SpatialScreen ??= _viewModelLocator.GetViewModel<Spatial.SpatialScreenViewModel>(ViewContextHub.CurrentContext);
      SpatialScreen.PropertyChanged += WhenSpatialScreenPropertyChanged;
      var createGridMessage = SpatialScreen.CreateScreenMessage();
      await SpatialScreen.OnAppearing((Spatial.SpatialMessage)createGridMessage);
   }

   /// <inheritdoc/>
   public override async Task OnDisappeared(PlotSelectorMessage message)
   {
      if (SpatialScreen is not null)
      {
         await SpatialScreen.OnDisappeared(SpatialScreen.Message);
      }

      await base.OnDisappeared(message);
   }

   /// <inheritdoc/>
   public override async Task OnDisappearing(PlotSelectorMessage message, CancelEventArgs cancelEventArgs)
   {
      if (SpatialScreen is not null)
      {
         await SpatialScreen.OnDisappearing(SpatialScreen.Message, cancelEventArgs);
      }

      await base.OnDisappearing(message, cancelEventArgs);
   }

   /// <inheritdoc/>
   protected override void Dispose(bool disposing)
   {
      if (SpatialScreen is not null)
      {
         // Unsubscribed before disposal so the grid no longer holds a reference to this screen's
         // handler.
         SpatialScreen.PropertyChanged -= WhenSpatialScreenPropertyChanged;
      }

      SpatialScreen?.Dispose();

      base.Dispose(disposing);
   }

   private bool CanShowExportOptions()
   {
      var attributes = SpatialScreen.Attributes;
      if (attributes is null)
         return false;

      // Export is offered only when at least one attribute is a trait or a statistic.
      return attributes.Any(item => item.SpatialAttributeType is SpatialAttributeType.Trait or SpatialAttributeType.Statistic);
   }

   [RelayCommand]
   private async Task Close()
   {
      // Closes without writing a plot to the message, then disposes the grid.
      await Message.TryHide();
      SpatialScreen.Dispose();
   }

   [RelayCommand(CanExecute = nameof(CanSelectPlot))]
   private async Task SelectPlot()
   {
      // The callback copies the chosen plot onto the message as it hides, which is how the caller
      // receives the selection.
      await Message.TryHide(message => message.SelectedPlot = SpatialScreen.SelectedPlot);
      SpatialScreen.Dispose();
   }

   [RelayCommand(CanExecute = nameof(CanShowExportOptions))]
   private Task ShowExportOptions()
   {
      // The identifier is null when not in a sub map.
      var message = Maps.ExportOptionsViewModel.GetLightboxMessage(_subMapInfo?.Identifier);
      return message.Show();
   }

   private void WhenSpatialScreenPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
   {
      switch (e.PropertyName)
      {
         case nameof(SpatialScreen.SelectedPlot):
            // The generated commands do not watch the grid, so its changes must trigger the
            // CanExecute checks here.
            SelectPlotCommand.InvalidateCanExecute();
            break;
         case nameof(SpatialScreen.Attributes):
            ShowExportOptionsCommand.InvalidateCanExecute();
            break;
      }
   }
}
