/*
 * Shows a screen that copies an existing map under a new name and then copies the map's stored
 * data into the new map. When the screen appears, the form is filled through the dispatcher from
 * the incoming message's map info: a default name, the description, the type and a read-only list
 * of size and numbering properties. The OK command asks the map creator to build an empty map of
 * the same type and size. Its creation callback then runs CopyMapData, which reads the source
 * project and writes sub-maps, identifiers, active plots and per-position identifier data in one
 * transaction, then calls the map-management plugins. If the copy fails, the new map file is
 * removed and the screen closes with false.
 */
using System.ComponentModel;
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DotNext.Threading;

using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;

using DorneBex.Core;
using DorneBex.Core.IO;
using DorneBex.Licensing;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm.ViewModel.Validation;

using Microsoft.Extensions.Logging;
using System.IO;

namespace ELBELIA.Alta.ViewModels.Maps;

[Injectable(InjectAs.Transient)]
public partial class CopyMapViewModel : ScreenViewModel<CopyMapMessage>
{
    /// <summary>
    /// Injected services, null-checked in the constructor; the dispatcher runs the form updates in
    /// OnAppeared, and the map creator and project manager build the target map and open the
    /// source.
    /// </summary>
    private readonly IAsyncDispatcher _dispatcher;
    private readonly MapCreate _mapCreate;
    private readonly IMapProjectManager _mapProjectManager;
    private readonly IPluginAccessor _pluginAccessor;

    /// <summary>
    /// Set in OnAppeared from the account's cloud access, so the storage location choice is only
    /// offered to accounts that have it.
    /// </summary>
    [ObservableProperty] private bool _allowStorageLocationSelection;
    [ObservableProperty] private string _mapDescription;
    /// <summary>
    /// Each change re-runs validation and refreshes OkCommand, whose CanExecute reads HasErrors; an
    /// empty, invalid or already used name therefore disables OK.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OkCommand)), NotifyDataErrorInfo,
     Required(ErrorMessageResourceType = typeof(Resource), ErrorMessageResourceName = nameof(Resource.Validation_0_Is_Required),
            ErrorArgumentsResourceType = typeof(Resource), ErrorArguments = new object[] {nameof(Resource.Name)}),
     FileName(ErrorMessageResourceType = typeof(Resource), ErrorMessageResourceName = nameof(Resource.Validation_0_Contains_Invalid_Characters),
               ErrorArgumentsResourceType = typeof(Resource), ErrorArguments = new object[] {nameof(Resource.Name)})]
    [MapDoesNotCurrentlyExist]
    private string _mapName;
    /// <summary>
    /// Label and value pairs built in OnAppeared for display only; Ok reads the numbers again from
    /// Message.MapInfo instead of from this list.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<MapProperty> _mapProperties;
    /// <summary>
    /// Copied from the source map in OnAppeared; both the property list and the create call in Ok
    /// switch on it, and any value other than the three handled types throws.
    /// </summary>
    [ObservableProperty] private MapType _mapType = default!;
    /// <summary>
    /// Picks the request type in Ok: Cloud builds a cloud create request, any other value a local
    /// one.
    /// </summary>
    [ObservableProperty] private CreateMapStorageLocation _newMapStorageLocation;

    /// <summary>
    /// Each dependency must be non-null; a null argument throws ArgumentNullException naming that
    /// parameter.
    /// </summary>
    public CopyMapViewModel(IAsyncDispatcher dispatcher, MapCreate mapCreate, IMapProjectManager mapProjectManager,
                            IPluginAccessor pluginAccessor, ILogger<CopyMapViewModel> logger) : base(logger)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _mapCreate = mapCreate ?? throw new ArgumentNullException(nameof(mapCreate));
        _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
        _pluginAccessor = pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
    }

    /// <summary>
    /// Runs after the base class has stored the message, so Message can be read from here on.
    /// </summary>
    public override async Task OnAppeared(CopyMapMessage message)
    {
        await base.OnAppeared(message);
        
        // Only accounts with cloud access may choose where the copy is stored.
        AllowStorageLocationSelection = message.UserAccount.HasCloudAccess();
        // Hands the generated OK command to the message so the hosting view can bind to it.
        Message.OkCommand = OkCommand;
        
        var mapinfo = Message.MapInfo;
        // All property writes and the validation run inside this one dispatcher callback, so the
        // form is filled and checked together.
        _dispatcher.Invoke(() =>
                           {
                               // Appending " - Copy" to the source name avoids proposing the same
                               // name; for a map named "Trial A" the default is "Trial A - Copy",
                               // which is still checked for existence by validation.
                               MapName = mapinfo.Name + " - Copy";
                               MapDescription = mapinfo.Description ?? string.Empty;
                               MapType = mapinfo.MapType;
                               IReadOnlyList<MapProperty> info;
                               // Depth and width are shown for every map type, so they are built
                               // once and put first in both lists.
                               var deepProp = new MapProperty(Resource.RangesDeepColon, mapinfo.MapSize.RangesDeep.ToString(CultureInfo.CurrentCulture));
                               var wideProp = new MapProperty(Resource.PlotsWideColon, mapinfo.MapSize.RowsWide.ToString(CultureInfo.CurrentCulture));
                               switch (MapType)
                               {
                                   // RangeRow and FourRow maps share one set of numbering
                                   // properties, so they fall through to the same list.
                                   case MapType.RangeRow:
                                   case MapType.FourRow:
                                       info = new[]
                                              {
                                                  deepProp, wideProp,
                                                  new MapProperty(Resource.RangeIncrementColon,
                                                                  mapinfo.RangeIncrement.ToString(CultureInfo.CurrentCulture)),
                                                  new MapProperty(Resource.PlotIncrementColon,
                                                                  mapinfo.RowIncrement.ToString(CultureInfo.CurrentCulture)),
                                                  new MapProperty(Resource.StartingRangeColon,
                                                                  mapinfo.StartPlotPosition.Range.ToString(CultureInfo.CurrentCulture)),
                                                  new MapProperty(Resource.StartingPlotColon,
                                                                  mapinfo.StartPlotPosition.Row.ToString(CultureInfo.CurrentCulture)),
                                              };
                                       break;
                                   // PlotId maps are described by identifier numbering and layout
                                   // instead of by starting range and plot.
                                   case MapType.PlotId:
                                       info = new[]
                                              {
                                                  deepProp, wideProp,
                                                  new MapProperty(Resource.StartingPlotIdColon,
                                                                  mapinfo.StartingPlotIdentifier.ToString(CultureInfo.CurrentCulture)),
                                                  new MapProperty(Resource.PlotsPerReplicationColon,
                                                                  mapinfo.PlotsPerRep.ToString(CultureInfo.CurrentCulture)),
                                                  new MapProperty(Resource.ReplicationIncrementColon,
                                                                  mapinfo.RepIncrement.ToString(CultureInfo.CurrentCulture)),
                                                  new MapProperty(Resource.PlotIncrementColon,
                                                                  mapinfo.PlotIncrement.ToString(CultureInfo.CurrentCulture)),
                                                  new MapProperty(Resource.PatternColon, mapinfo.LayoutPattern.ToString()),
                                                  new MapProperty(Resource.DirectionColon, mapinfo.PatternDirection.ToString()),
                                              };
                                       break;
                                   default:
                                       // Any other map type stops the screen setup here.
                                       throw new InvalidEnumArgumentException($"{nameof(MapType)}", (int)MapType, typeof(MapType));
                               }

                               // Assigned in one step so the view gets one change notification for
                               // the full list.
                               MapProperties = info;

                               // Checks the default name at once, so HasErrors is set, and OK
                               // disabled, if the copy name is already taken or otherwise invalid
                               // before the user edits anything.
                               ValidateAllProperties();
                           });
    }

    /// <summary>
    /// HasErrors covers every validated property; only the name carries validation attributes here.
    /// </summary>
    private bool CanSelectOk() => !HasErrors;

    /// <summary>
    /// Keeps the screen header in step with the name: for "Trial A - Copy" the header is the
    /// copy-map title followed by " - Trial A - Copy", and a blank name leaves only the title.
    /// </summary>
    partial void OnMapNameChanged(string value)
    {
        // A whitespace-only name adds no suffix.
        Message.Header = Resource.CopyMapViewModel_Copy_Map + (string.IsNullOrWhiteSpace(MapName) ? string.Empty : " - " + MapName);
    }

    /// <summary>
    /// OkCommand is generated from this method and is enabled only while CanSelectOk returns true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    private async Task Ok()
    {
        // Trimmed values are what the map is created and saved under, so leading or trailing
        // spaces in the name never reach storage.
        var mapName = MapName.Trim();
        // MapDescription is set to an empty string, not null, in OnAppeared, so Trim has a value
        // here.
        var description = MapDescription.Trim();
        // The source map info supplies every size and numbering argument passed to the creator
        // below.
        var curInfo = Message.MapInfo;
        // The token source goes to the progress message; cancelling from the progress UI surfaces
        // later as OperationCanceledException and CopyMapData checks it through
        // progressMessage.CancellationToken.
        using var cts = new CancellationTokenSource();
        var progressMessage =
            await ProgressMessage.ShowAsync(Resource.MapsScreenViewModel_CloseNewMapToolbox_Copying_map_info___, null,
                                             cancellationTokenSource: cts);

        // Callback handler to copy the given map and all associated data to the new map
        CreateMapRequest CreateRequest(MapInfo mi, Func<IMapStorage, IProgressNotifier, Task> onMapCreated)
        {
            // Runs the creator's own callback first and then copies the source data into the
            // storage just created, so data copying starts only once the new map exists.
            Func<IGeoMapStorage, IProgressNotifier, Task> onCreated = async (s, p) =>
                                                                      {
                                                                          await onMapCreated(s, p);
                                                                          await CopyMapData(mapName, Message.MapProjectIdentifier, s, p);
                                                                      };
            // Both request types carry the same map info, progress message and callback; only the
            // destination differs.
            return NewMapStorageLocation == CreateMapStorageLocation.Cloud
                       ? new CreateCloudMapRequest(mi, progressMessage, onCreated)
                       : new CreateMapRequest(mi, progressMessage, onCreated);
        }

        // Important for the map to save that mapInfo variables are ordered the same as in the create map functions.
        // 'MapCreate' class contains required functions.
        var mapTask = MapType switch
                      {
                          MapType.RangeRow => _mapCreate.CreateRangeRow(mapName, description, curInfo.MapSize.RangesDeep, curInfo.MapSize.RowsWide,
                                                                        curInfo.RangeIncrement, curInfo.PlotIncrement, curInfo.StartPlotPosition.Range,
                                                                        curInfo.StartPlotPosition.Row, CreateRequest),
                          MapType.FourRow => _mapCreate.CreateFourRow(mapName, description, curInfo.MapSize.RangesDeep, curInfo.MapSize.RowsWide,
                                                                      curInfo.RangeIncrement, curInfo.PlotIncrement,
                                                                      curInfo.StartPlotPosition.Range, curInfo.StartPlotPosition.Row, CreateRequest),
                          MapType.PlotId => _mapCreate.CreateStandardPlotId(mapName, description, curInfo.MapSize.RangesDeep,
                                                                            curInfo.MapSize.RowsWide, curInfo.StartingPlotIdentifier, curInfo.PlotsPerRep,
                                                                            curInfo.RepIncrement, curInfo.PlotIncrement, curInfo.LayoutPattern,
                                                                            curInfo.PatternDirection, CreateRequest),
                          _ => throw new InvalidEnumArgumentException($"{nameof(MapType)}", (int)MapType, typeof(MapType)),
                      };
        // The progress message is disposed only after the screen has closed and any error has been
        // handled.
        await using (progressMessage)
        {
            try
            {
                // The create call above already started the work; its result, or any failure from
                // CopyMapData, comes out here.
                var newMapIdentifier = await mapTask;
                await Message.Close(newMapIdentifier);
            }
            catch (OperationCanceledException)
            {
                // Cancelling is expected, so it is logged at debug level and the screen closes
                // without a result.
                Logger.LogDebug("Cancelling copy");
                // Close everything and get out of here
                await Message.Close(false);
            }
            catch (Exception exception)
            {
                // A failed copy has already been deleted, so the screen closes with false and
                // the user is told.
                Logger.LogError(exception, "Failed to copy the map");
                // The screen closes before the error dialog is shown.
                await Message.Close(false);
                await UserNotification.ShowError(Resource.Something_went_wrong_when_creating_the_map, Resource.Error);
            }
        }
    }

    /// <summary>
    /// Any exception here, including cancellation, is caught below. The catch then tries to delete
    /// "&lt;mapName&gt;.hmf" under the Maps special path, and the folder too if it is empty. The
    /// exception is then passed on to the caller.
    /// </summary>
    private async Task CopyMapData(string mapName, MapProjectIdentifier sourceProjectIdentifier, IGeoMapStorage copiedMapStorage, IProgressNotifier progressMessage)
    {
        // Everything from the start check to the plugin calls is in one try, so a failure at any
        // stage leads to the cleanup in the catch.
        try
        {
            // Stops before the source project is opened if the user has already cancelled.
            progressMessage.CancellationToken.ThrowIfCancellationRequested();

            Logger.LogDebug("Copying map data");

            // Copy Map Information
            using var sourceMapAccess = await _mapProjectManager.OpenMapProject(sourceProjectIdentifier, SubMapIdentifier.None);
            // The source is opened with SubMapIdentifier.None and stays open until the end of the
            // try block, because the transaction and the plugin calls below both read from it.
            var subMaps = await sourceMapAccess.Storage.GetAllSubMapInfo();
            // This source map info is later written over the new map's info, so the copy takes the
            // source's settings.
            var copyMapInfo = await sourceMapAccess.Storage.GetMapInfo();
            // Only the name is replaced; the other fields, including the description, stay as read
            // from the source.
            copyMapInfo.Name = mapName;

            // Copy Submap info
            progressMessage.UpdateStatus(Resource.MapsScreenViewModel_FinishMapCopy_Copying_sub_maps___);
            Logger.LogDebug("Copying subMaps");

            // All writes to the new map share one transaction and the progress cancellation token;
            // an exception thrown inside, including a cancellation check, leaves the transaction
            // and reaches the catch below.
            await copiedMapStorage.DoInTransaction(async t =>
                                                   {
                                                         if (subMaps.Count > 0)
                                                         {
                                                             // Each sub-map is read in full by its identifier,
                                                             // since the list above is used only to enumerate
                                                             // them.
                                                             foreach (var subMap in subMaps)
                                                             {
                                                                 t.ThrowIfCancellationRequested();
                                                                 // A sub-map listed but not readable is logged and
                                                                 // skipped instead of failing the whole copy.
                                                                 var subMapInfo = await sourceMapAccess.Storage.GetSubMapInfo(subMap.Identifier);
                                                                 if (subMapInfo is not null)
                                                                 {
                                                                     await copiedMapStorage.SaveSubMapInfo(subMapInfo);
                                                                 }
                                                                 else
                                                                 {
                                                                     Logger.LogDebug("Could not find sub-map {SubMap}", subMap.Name);
                                                                 }
                                                             }
                                                         }

                                                         t.ThrowIfCancellationRequested();

                                                         Logger.LogDebug("Copying identifiers");
                                                         progressMessage.UpdateStatus(Resource.MapsScreenViewModel_FinishMapCopy_Copying_identifiers___);
                                                         // Materialized to a list so the reserved identifier
                                                         // can be removed after every identifier definition
                                                         // has been saved.
                                                         var allIdentifiers = (await sourceMapAccess.Storage.GetAllIdentifiers()).ToList();
                                                         foreach (var identifier in allIdentifiers)
                                                         {
                                                             // Every identifier definition, the reserved one
                                                             // included, is saved before any data that uses it.
                                                             await copiedMapStorage.SaveIdentifier(identifier);
                                                         }

                                                         // this should not be saved
                                                         allIdentifiers.Remove(ReservedIdentifiers.RangeRowIdentifier);

                                                         // copy saved map info
                                                         await copiedMapStorage.UpdateMapInfo(copyMapInfo);

                                                         // copy the data
                                                         var maxNumberOfPlots = copyMapInfo.MapSize.RangesDeep * copyMapInfo.MapSize.RowsWide;
                                                         // Counts every position visited, active or not, so
                                                         // progress reaches the full ratio at the last
                                                         // position.
                                                         var numberOfPlotsProcessed = 0;

                                                         // Ranges and plots are numbered from 1, so the loops
                                                         // cover 1 to RangesDeep and 1 to RowsWide inclusive;
                                                         // a 3 by 4 map visits 12 positions.
                                                         for (int range = 1;  range <= copyMapInfo.MapSize.RangesDeep; range++)
                                                         {
                                                             t.ThrowIfCancellationRequested();

                                                             // Cancellation is checked per range, per plot and
                                                             // per identifier, so a large map stops quickly after
                                                             // the user cancels.
                                                             for (int plot = 1; plot <= copyMapInfo.MapSize.RowsWide; plot++)
                                                             {
                                                                 t.ThrowIfCancellationRequested();

                                                                 // The same key is used to read the source plot and
                                                                 // every identifier value at this position.
                                                                 var position = new PlotKey(range, plot);

                                                                 // A position may have no plot; the null-conditional
                                                                 // check below treats that as not active.
                                                                 var oldPlot = await sourceMapAccess.Storage.GetPlot(position);

                                                                 // Only plots with status Active are recreated. A
                                                                 // missing plot or one with another status is
                                                                 // skipped, but the identifier data for that position
                                                                 // is still copied below.
                                                                 if (oldPlot?.Status == PlotStatus.Active)
                                                                 {
                                                                     // This is a clone of the old plot, nothing fancy
                                                                     var newPlot = new Plot(oldPlot.Position, oldPlot.SubPosition)
                                                                                   {
                                                                                       Status = oldPlot.Status
                                                                                   };
                                                                     // Only position, sub-position and status are carried
                                                                     // over to the new plot.
                                                                     await copiedMapStorage.SavePlot(newPlot);
                                                                 }

                                                                 // (re)create it
                                                                 foreach (var identifier in allIdentifiers)
                                                                 {
                                                                     t.ThrowIfCancellationRequested();

                                                                     // Data stored under the identifier named "RangeRow"
                                                                     // is never copied, whatever else the list holds.
                                                                     if (identifier.Name == "RangeRow")
                                                                         continue;

                                                                     // Each value is read by identifier name and
                                                                     // position, so one map read is made per identifier
                                                                     // at every position.
                                                                     var identifierData =
                                                                         await sourceMapAccess.Storage.GetIdentifierData(new IdentifierDataKey(identifier.Name, position));

                                                                     if (identifierData is not null)
                                                                     {
                                                                         // Values are saved through the overload matching
                                                                         // their type; the stored key is reused, so the data
                                                                         // lands at the same identifier and position in the
                                                                         // new map.
                                                                         switch (identifierData.IdentifierType)
                                                                         {
                                                                             case DataType.Int:
                                                                                 // A direct unboxing cast, so the stored value must
                                                                                 // already be an int.
                                                                                 await copiedMapStorage.SaveIdentifierData((int)identifierData.Value, identifierData.IdentifierDataKey);

                                                                                 break;
                                                                             case DataType.Float:
                                                                                 await copiedMapStorage.SaveIdentifierData(Convert.ToDouble(identifierData.Value, CultureInfo.CurrentCulture), identifierData.IdentifierDataKey);
                                                                                 break;
                                                                             case DataType.DateTime:
                                                                                 // Date and string values must already hold those
                                                                                 // exact types or the cast throws and the copy fails.
                                                                                 await copiedMapStorage.SaveIdentifierData((DateTime) identifierData.Value, identifierData.IdentifierDataKey);
                                                                                 break;
                                                                             case DataType.String:
                                                                                 await copiedMapStorage.SaveIdentifierData((string) identifierData.Value, identifierData.IdentifierDataKey);
                                                                                 break;
                                                                             default:
                                                                                 // An unknown data type ends the whole copy; the
                                                                                 // catch below then removes the new map file.
                                                                                 throw new ArgumentOutOfRangeException();
                                                                         }
                                                                     }
                                                                     else
                                                                     {
                                                                         // Missing data for a position is normal and only
                                                                         // logged.
                                                                         Logger.LogDebug("No identifier data for {Id} at position {Range}, {Row}", identifier.Name, range, plot);
                                                                     }
                                                                 }

                                                                 numberOfPlotsProcessed++;
                                                                 // Example: on a 3 by 4 map, after the fifth position
                                                                 // the ratio is 5 of 12.
                                                                 progressMessage.UpdateProgress(Progress.FromRatio(numberOfPlotsProcessed, maxNumberOfPlots));
                                                             }
                                                         }

                                                         // A last check so a cancel made during the final
                                                         // position still fails the transaction.
                                                         t.ThrowIfCancellationRequested();
                                                   }, progressMessage.CancellationToken);

            Logger.LogDebug("Copy finished, closing databases");

            // Progress becomes indeterminate because the plugin step reports no ratio.
            progressMessage.UpdateProgress(Progress.Indeterminate);
            progressMessage.UpdateStatusWithEllipsis(Resource.Finishing_up);

            // Only map-button services that also implement IMapManagementService take part in the
            // copy.
            var plugins = _pluginAccessor.Plugins.MapButtonProviderServices.AllServices
                                        .Select(s => s.ServiceInterface)
                                        .OfType<IMapManagementService>();
            foreach (var plugin in plugins)
            {
                // Each plugin gets the copied map info, the new storage and the still-open source
                // storage, and runs in turn; a plugin failure also triggers the cleanup below.
                await plugin.OnMapCopy(copyMapInfo, copiedMapStorage, sourceMapAccess.Storage);
            }
        }
        catch (Exception)
        {
            try
            {
                // The map folder is the Maps special path joined with the map name, and the map
                // file inside it is the name plus ".hmf".
                var directory = MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.Maps).Combine(mapName);
                FilePath lmMapFile = directory.CombineWithFilePath(mapName + ".hmf");
                lmMapFile.Delete();

                // The folder is removed only when nothing else is left in it after the map file is
                // deleted.
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    directory.Delete();
                }
            }
            catch (Exception ex2)
            {
                // A cleanup failure is logged and not thrown, so the first exception still reaches
                // the caller.
                Logger.LogError(ex2, "Failed to delete copied map on cancel");
            }

            // A bare throw passes on the first exception with its stack trace, so Ok can tell
            // cancellation from failure.
            throw;
        }
    }

    /// <summary>
    /// An immutable label and value pair shown in the property list; both strings are formatted
    /// when the screen appears.
    /// </summary>
    public readonly struct MapProperty
    {
        public MapProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }
}
