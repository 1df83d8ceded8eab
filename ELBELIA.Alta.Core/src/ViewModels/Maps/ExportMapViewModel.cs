/*
 * Exports one or more maps to CSV files, one map at a time. OnAppeared resets the state and calls
 * AdvanceNextExport, which picks the next map from Message.Maps, proposes a file path and loads
 * that map's identifiers and traits into the lists the user picks from. Ok checks the path and
 * asks before overwriting, then ConfirmStartExport runs StartExport on a background task.
 * StartExport picks an exporter from the plugin map management services, or falls back to
 * MapExporter, and afterwards the screen either moves on to the next map or hides itself. The
 * _exporter and _cancelNotification fields are shared with the cancel prompt, so both are guarded
 * by lock(this).
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;

namespace ELBELIA.Alta.ViewModels.Maps;

[Injectable(InjectAs.Transient)]
public partial class ExportMapViewModel : ScreenViewModel<ExportMapMessage>
{
    /// <summary>
    /// Appended to the map's display name to build the default file name, and passed to the save
    /// dialog as its default extension.
    /// </summary>
    private const string CsvFileExtension = ".csv";
    private readonly ILoggerFactory _loggerFactory;
    private readonly IMapProjectManager _mapProjectManager;
    private readonly IPluginRegistryServiceFacade<IMapButtonProvider> _mapButtonProviderFacade;

    /// <summary>
    /// The warning posted when the user tries to leave during an export; StartExport dismisses it
    /// under the same lock once that map's export has finished.
    /// </summary>
    private UserNotification _cancelNotification;
    /// <summary>
    /// Position in Message.Maps of the map being exported; it is -1 until AdvanceNextExport first
    /// increments it to 0.
    /// </summary>
    private int _currentIndex;
    /// <summary>
    /// Exporter for the current map; the cancel action reads it under lock(this), and
    /// ConfirmStartExport clears it before each export.
    /// </summary>
    private IMapExporter _exporter;
    [ObservableProperty]
    private string _exportFilepath;
    [ObservableProperty]
    private int _exportProgress;
    [ObservableProperty]
    private string _headerText;
    [ObservableProperty]
    private ObservableCollection<SpatialAttributeViewModel> _identifiers;
    [ObservableProperty]
    private bool _includeCycleData;
    [ObservableProperty]
    private bool _isExporting;
    /// <summary>
    /// The map being exported, set by AdvanceNextExport and read by LoadAttributes and StartExport.
    /// </summary>
    private MapInfoViewModel _mapInfoViewModel;
    /// <summary>
    /// Every trait offered for export, sorted by CompareTraits, with repetitive traits expanded per
    /// id and quick-note and sequence entries added by LoadAttributes.
    /// </summary>
    [ObservableProperty]
    private IList<SpatialAttributeViewModel> _selectableTraits;
    [ObservableProperty]
    private bool _selectAll;
    [ObservableProperty]
    private SpatialAttributeViewModel _selectedIdentifier;
    /// <summary>
    /// The subset of SelectableTraits to export; replacing this collection moves the
    /// CollectionChanged handler over to the new instance via OnSelectedTraitsChanged.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SpatialAttributeViewModel> _selectedTraits;
    [ObservableProperty]
    private bool _showAdvanced;

    public ExportMapViewModel(
        IMapProjectManager mapProjectManager,
        IPluginRegistryServiceFacade<IMapButtonProvider> mapButtonProviderFacade,
        ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        // Each dependency is required; a null one fails construction immediately.
        _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
        _mapButtonProviderFacade = mapButtonProviderFacade ?? throw new ArgumentNullException(nameof(mapButtonProviderFacade));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <summary>
    /// Builds the message for the given maps, awaits its Show and returns that same message to the
    /// caller.
    /// </summary>
    public static async Task<ExportMapMessage> Show(IEnumerable<MapInfoViewModel> maps)
    {
        ExportMapMessage msg = new ExportMapMessage(maps);
        await msg.Show();
        return msg;
    }

    /// <summary>
    /// Orders traits for display: visible before hidden, then reserved names before others, then
    /// Weight, Moisture and TestWeight ahead of other names, then display name. Example: two
    /// visible non-reserved traits named Moisture and Yield return -1, so Moisture comes first;
    /// Weight against Moisture passes both early checks and is settled by display name.
    /// </summary>
    private static int CompareTraits(Trait t1, Trait t2)
    {
        int compare;

        bool isHidden = t1.Hidden;
        // bool.CompareTo ranks false below true, so traits that are not hidden sort ahead of
        // hidden ones.
        compare = isHidden.CompareTo(t2.Hidden);
        if( compare == 0 )
        {
            bool isFirst = ReservedTraits.IsReservedTraitName(t1.Name);
            bool isSecond = ReservedTraits.IsReservedTraitName(t2.Name);
            // Both or neither are reserved, so the name rules and then the display name decide.
            if( isFirst == isSecond )
            {
                isHidden = t1.Name switch
                {
                    "Weight" or
                    "Moisture" or
                    "TestWeight" => true,
                    _ => false
                };
                // Only the first trait is one of the three named ones, so it goes first.
                if( isHidden && t2.Name is not ("Weight" or "Moisture" or "TestWeight") )
                {
                    return -1;
                }

                isHidden = t2.Name switch
                {
                    "Weight" or
                    "Moisture" or
                    "TestWeight" => true,
                    _ => false
                };
                // Only the second trait is one of the three named ones, so it goes first.
                if( isHidden && t1.Name is not ("Weight" or "Moisture" or "TestWeight") )
                {
                    return 1;
                }

                // translated names are used for the comparison to maintain the sort order presented to the user
                return string.Compare(t1.DisplayName, t2.DisplayName, StringComparison.Ordinal);
            }

            // Exactly one of the two is reserved here; the reserved one sorts first.
            if( isFirst )
            {
                return -1;
            }

            return 1;
        }

        return compare;
    }

    public override async Task OnAppeared(ExportMapMessage message)
    {
        await base.OnAppeared(message);
        // The index starts at -1 so that the first AdvanceNextExport selects map 0.
        IsExporting = false;
        _currentIndex = -1;
        await AdvanceNextExport();
    }

    public override Task OnDisappearing(ExportMapMessage message, CancelEventArgs cancelEventArgs)
    {
        // While an export runs, the base method is not called; instead a Yes/No warning is posted
        // and its Yes action asks the exporter to cancel.
        if( IsExporting )
        {
            // ask the user if they are really want to cancel the file export
            lock( this )
            {
                _cancelNotification = UserNotificationPost.SendWarning(Resource.CancelExport_Question,
                                                                       Resource.CancelExport_Question,
                                                                       NotificationAction.ForAction(() =>
                                                                       {
                                                                           // user wants to cancel the export.
                                                                           lock( this )
                                                                           {
                                                                               // _exporter can be null between ConfirmStartExport
                                                                               // clearing it and StartExport assigning it, hence
                                                                               // the null-conditional call.
                                                                               _exporter?.Cancel();
                                                                           }
                                                                       }, Resource.Yes),
                                                                       NotificationAction.NoOp(Resource.No));
            }

            return Task.CompletedTask;
        }

        return base.OnDisappearing(message, cancelEventArgs);
    }

    /// <summary>
    /// Moves to the next map, sets the header and path, and loads its attributes.
    /// ConfirmStartExport checks that another map remains before calling this.
    /// </summary>
    private async Task AdvanceNextExport()
    {
        _currentIndex++;
        _mapInfoViewModel = Message.Maps[_currentIndex];

        HeaderText = string.Format(CultureInfo.InvariantCulture, Resource.ExportToolboxViewModel_SetupIdentifiersAndTraitsList_Export____0_, _mapInfoViewModel.DisplayName);

        // Keeps the directory of the previous export path, falling back to the exports folder when
        // there is none yet (Path.GetDirectoryName returns null for a null path). Example: the
        // previous path C:\out\A.csv with next map B gives C:\out\B.csv.
        string path = Path.GetDirectoryName(ExportFilepath) ?? MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.Exports);
        ExportFilepath = Path.Combine(path, _mapInfoViewModel.DisplayName + CsvFileExtension);

        await LoadAttributes();

        // Continues without user input only when several maps are queued and nothing is being
        // shown, such as an error raised while loading. A single map waits for the user to press
        // Ok.
        if( !UserNotificationViewModel.IsNotificationVisible && Message.Maps.Count > 1 )
        {
            // no traits popup; proceed with the export
            await Ok();
        }
    }

    [RelayCommand]
    private void Browse()
    {
        // Opens in the exports folder with the current file name filled in; if the user cancels,
        // the path stays as it was.
        SaveFileDialog sfd = new SaveFileDialog
        {
            InitialDirectory = MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.Exports),
            DefaultExt       = CsvFileExtension,
            Filter           = Resource.CSVSaveFileDialogFilter,
            AddExtension     = true,
            Title            = HeaderText,
            FileName         = Path.GetFileName(ExportFilepath),
        };

        DialogResult result = sfd.ShowDialog();
        if( result == DialogResult.OK )
        {
            ExportFilepath = sfd.FileName;
        }
    }

    private bool CanMoveSelectedIdentifierDown()
    {
        // With three identifiers, the one at index 2 cannot move down.
        return SelectedIdentifier != null && Identifiers.IndexOf(SelectedIdentifier) < Identifiers.Count - 1;
    }

    private bool CanMoveSelectedIdentifierUp()
    {
        // The identifier at index 0 cannot move up.
        return SelectedIdentifier != null && Identifiers.IndexOf(SelectedIdentifier) > 0;
    }

    private bool CanSelectOk()
    {
        // Ok stays disabled while an export runs or while the path is blank.
        return !IsExporting && !string.IsNullOrWhiteSpace(ExportFilepath);
    }

    [RelayCommand]
    private Task Close()
    {
        return Message.TryHide();
    }

    /// <summary>
    /// Runs one map's export in the background, then hides the screen after the last map or
    /// advances to the next one. StartExport reports its own errors, so a failed map still leads on
    /// to the next.
    /// </summary>
    private async Task ConfirmStartExport()
    {
        lock( this )
        {
            // Cleared before the new export so the cancel action cannot reach the exporter of the
            // previous map.
            _exporter = null;
        }
        IsExporting = true;
        await Task.Run(StartExport);
        IsExporting = false;

        if( _currentIndex + 1 >= Message.Maps.Count )
        {
            await Message.TryHide();
        }
        else
        {
            await AdvanceNextExport();
        }
    }

    /// <summary>
    /// Loads identifiers and traits for the current map while a progress message is shown, and
    /// fills Identifiers, SelectableTraits and SelectedTraits. It throws when the map has no
    /// SystemMapInfo.
    /// </summary>
    private async Task LoadAttributes()
    {
        if( _mapInfoViewModel.SystemMapInfo == null )
        {
            throw new InvalidOperationException($"The selected map is missing map info");
        }

        ProgressMessage msg = await ProgressMessage.ShowAsync(cancellationTokenSource: new CancellationTokenSource());
        try
        {
            List<SpatialAttributeViewModel> identifierAttributes = null;
            // Set by the inner catch, which has already reported the error and hidden the screen;
            // the method then returns before building the lists.
            bool loadFailed = false;
            try
            {
                await Task.Run(async () =>
                {
                    try
                    {
                        using IMapStorageAccess mapAccess = await _mapProjectManager.OpenMapProject(_mapInfoViewModel.SystemMapInfo.ProjectIdentifier, SubMapIdentifier.None);
                        IReadOnlyList<Identifier> id = await mapAccess.Storage.GetAllIdentifiers();
                        if( id != null )
                        {
                            identifierAttributes = id.Select(id => new SpatialAttributeViewModel(id)).ToList();
                        }

                        IReadOnlyList<Trait> traits = await mapAccess.Storage.GetAllTraits();
                        if( traits != null )
                        {
                            List<Trait> allTraits = new List<Trait>();
                            // Collects the ids of every repetitive trait; these drive the per-id
                            // quick-note and sequence entries added further down.
                            HashSet<RepetitiveId> allRepetitiveIds = new HashSet<RepetitiveId>();
                            foreach( Trait trait in traits )
                            {
                                // A repetitive trait becomes one trait per repetitive id, named
                                // "Name:id" with the display "DisplayName: id". Its properties,
                                // default value and units are copied. Example: trait Height with
                                // ids whose text is 1 and 2 gives Height:1 and Height:2.
                                if( trait.Repetitive )
                                {
                                    IReadOnlyList<RepetitiveId> repetitiveIds = await mapAccess.Storage.GetRepetitiveIds(trait.Name, true);
                                    allRepetitiveIds.UnionWith(repetitiveIds);
                                    allTraits.AddRange(repetitiveIds.Select(repetitiveId =>
                                    {
                                        Trait rTrait = new Trait(trait.Name + ":" + repetitiveId.ToString(),
                                                                 string.Format(CultureInfo.InvariantCulture, "{0}: {1}", trait.DisplayName, repetitiveId.ToString()),
                                                                 trait.DataType)
                                        {
                                            Precision = trait.Precision,
                                            Description = trait.Description,
                                            Hidden = trait.Hidden,
                                            Length = trait.Length,
                                            CollectPostPlot = trait.CollectPostPlot,
                                            DataSource = trait.DataSource,
                                            Repetitive = trait.Repetitive,
                                            TypeAsText = trait.TypeAsText
                                        };

                                        rTrait.CopyDefaultValue(trait);
                                        rTrait.SetUnits(trait.RawUnit, trait.MetricUnit, trait.EnglishUnit);

                                        return rTrait;
                                    }).ToList());
                                }
                                else
                                {
                                    allTraits.Add(trait);
                                }
                            }

                            // When repetitive ids exist, each id in sorted order gets its own
                            // quick-note and sequence entries, such as "__QuickNote:1" and
                            // "__SEQ#:1". Otherwise a single unsuffixed pair is added.
                            if( allRepetitiveIds.Count > 0 )
                            {
                                foreach( RepetitiveId repetitiveId in allRepetitiveIds.OrderBy(id => id) )
                                {
                                    string idText = repetitiveId.ToString();
                                    allTraits.Add(new Trait("__QuickNote:" + idText,
                                                            string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Resource.Quick_Note, idText), DataType.String));
                                    allTraits.Add(new Trait("__SEQ#:" + idText,
                                                            string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Resource.Sequence, idText), DataType.Int));
                                }
                            }
                            else
                            {
                                allTraits.Add(new Trait("__QuickNote", Resource.Quick_Note, DataType.String));
                                allTraits.Add(new Trait("__SEQ#", Resource.Sequence, DataType.Int));
                            }

                            List<SpatialAttributeViewModel> availableTraits = allTraits.Select(t => new SpatialAttributeViewModel(t)).ToList();
                            // The casts hold because every entry in this list was built from a
                            // Trait.
                            availableTraits.Sort((a1, a2) => CompareTraits((Trait)a1.Attribute, (Trait)a2.Attribute));
                            SelectableTraits = availableTraits;
                        } 
                    }
                    catch( Exception ex )
                    {
                        // Reports the failure and hides the screen from inside the background
                        // task, then flags the failure for the code after Task.Run.
                        loadFailed = true;
                        await UserNotification.ShowError(ex.Message, Resource.ExportOptionsViewModel_SelectOk_The_map_export_was_cancelled);

                        // close the dialog so that user can adjust the settings outside the dialog.
                        await Message.TryHide();
                    }
                });
            }
            catch( Exception ex )
            {
                // Catches exceptions that escape the background task, including ones thrown inside
                // the inner catch. This path hides the screen first and then shows the error.
                await Message.TryHide();
                await UserNotification.ShowError(ex.Message, Resource.ExportOptionsViewModel_SelectOk_The_map_export_was_cancelled);
                return;
            }

            if( loadFailed )
            {
                return;
            }

            Identifiers = new ObservableCollection<SpatialAttributeViewModel>(identifierAttributes);

            // Preselects every trait that is not hidden; the lambda passed to Do marks each one
            // IsSelected. Assigning the collection also hooks WhenSelectedTraitsChange through
            // OnSelectedTraitsChanged.
            SelectedTraits = new ObservableCollection<SpatialAttributeViewModel>(
                SelectableTraits.Where(attribute => attribute.Attribute is Trait trait && !trait.Hidden).Do(attribute => { attribute.IsSelected = true; }));
        }
        finally
        {
            // The progress message is disposed whether loading succeeds, fails or returns early.
            if( msg != null )
            {
                await msg.DisposeAsync();
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanMoveSelectedIdentifierDown))]
    private void MoveSelectedIdentifierDown()
    {
        SpatialAttributeViewModel attribute = SelectedIdentifier;
        int index = Identifiers.IndexOf(attribute);
        // SelectedIdentifier is reassigned after the Move so that the selection follows the moved
        // item.
        this.Identifiers.Move(index, index + 1);
        SelectedIdentifier = attribute;
    }

    [RelayCommand(CanExecute = nameof(CanMoveSelectedIdentifierUp))]
    private void MoveSelectedIdentifierUp()
    {
        SpatialAttributeViewModel attribute = SelectedIdentifier;
        int index = Identifiers.IndexOf(attribute);
        // Same as moving down, but toward the start of the list.
        this.Identifiers.Move(index, index - 1);
        SelectedIdentifier = attribute;
    }

    /// <summary>
    /// Checks that the target directory exists. If the file already exists, it posts a warning
    /// whose Yes action starts the export and whose No leaves things as they are; otherwise it
    /// starts at once. The automatic multi-map path comes through here too, so an existing file
    /// pauses the queue for this prompt.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    private Task Ok()
    {
        // A bare file name gives an empty directory, and Directory.Exists returns false for it, so
        // such a path also reports the error.
        string path = Path.GetDirectoryName(ExportFilepath);

        if( path == null || !Directory.Exists(path) )
        {
            UserNotificationPost.SendError(Resource.DirectoryNotFoundException,
                                           Resource.ExportToolboxViewModel_SelectOk_Error_occurred_creating_CSV_file_);
            return Task.CompletedTask;
        }

        if( File.Exists(ExportFilepath) )
        {
            UserNotificationPost.SendWarning(
                string.Format(Resource.ExportToolboxViewModel_CreateCsvPackage_CSV_file_already_exists__Do_you_want_to_delete_this_file____0___, ExportFilepath),
                Resource.Warning, NotificationAction.ForAction(() => ConfirmStartExport(), Resource.Yes), NotificationAction.NoOp(Resource.No));
            return Task.CompletedTask;
        }

        // else directory and file name are valid; proceed
        return ConfirmStartExport();
    }

    /// <summary>
    /// Exports the current map to ExportFilepath with the chosen columns, then reports the outcome.
    /// Exceptions are logged and shown rather than rethrown, so ConfirmStartExport always
    /// continues.
    /// </summary>
    private async Task StartExport()
    {
        try
        {
            if( _mapInfoViewModel.SystemMapInfo == null )
            {
                throw new InvalidOperationException($"The selected map is missing map info");
            }

            // Nothing is exported when there are no traits to offer and none selected; a warning
            // is shown instead.
            if( (SelectableTraits?.Count ?? 0) == 0 && (SelectedTraits?.Count ?? 0) == 0 )
            {
                await UserNotification.ShowWarning(string.Format(Resource.NoDataFoundToExport, _mapInfoViewModel.DisplayName),
                                                   Resource.ExportToolboxViewModel_SelectOk_Error_occurred_creating_CSV_file_);
                return;
            }

            // Column order: collection date first, then identifiers in the order set by the move
            // commands, then the selected traits.
            List<SpatialAttribute> exportAttributes = new List<SpatialAttribute>() { SpatialAttribute.CollectionDate };
            exportAttributes.AddRange(Identifiers.Select(attribute => attribute.SpatialAttribute));
            exportAttributes.AddRange(SelectedTraits.Select(trait => trait.SpatialAttribute));

            using( IMapStorageAccess mapStorage = await _mapProjectManager.OpenMapProject(_mapInfoViewModel.SystemMapInfo.ProjectIdentifier, SubMapIdentifier.None) )
            {
                // Keeps the plugin map management services whose CanExport returns true. With
                // none, the built-in MapExporter is used. If some of them have a priority above 0,
                // the first one MaxByWithTies returns for the highest priority creates the
                // exporter. Otherwise a single service is used directly, and several are combined
                // in MultiMapExporter. Example: A with priority 2, B with priority 5 and a plain C
                // gives B; A with priority 0 plus C gives a MultiMapExporter over both.
                _exporter = await _mapButtonProviderFacade.AllServices.Select(s => s.ServiceInterface).OfType<IMapManagementService>().ToAsyncEnumerable()
                                                          .WhereAwait(async s => await SupportsExport(s, mapStorage, exportAttributes, IncludeCycleData)).ToArrayAsync() is { Length: > 0 } mapManagementServices
                      ? mapManagementServices is [{ } mapManagementService, ..] && mapManagementServices.OfType<IPrioritizedMapManagementService>().Where(s => s.Priority > 0)
                                                                                                        .ToArray() is { Length: > 0 } prioritizedMapManagementServices
                          // if applicable, use CreateExporter from the mapManagementService with the highest priority
                          ? (_exporter = prioritizedMapManagementServices.MaxByWithTies(s => s.Priority).First()
                                                                         .CreateExporter(mapStorage, _mapInfoViewModel.IsSubMap ? _mapInfoViewModel.SubMapInfo?.Identifier : null, exportAttributes, _loggerFactory,
                                                                                         IncludeCycleData))
                          : mapManagementServices is [{ } prioritizedMapManagementService]
                              // handle the simple case of only 1 map management service added
                              ? (_exporter = prioritizedMapManagementService.CreateExporter(mapStorage, _mapInfoViewModel.IsSubMap ? _mapInfoViewModel.SubMapInfo?.Identifier : null, exportAttributes,
                                                                                            _loggerFactory, IncludeCycleData))
                              // else combine using MultiMapExporter and call each map management service to export
                              : (_exporter = new MultiMapExporter(mapManagementServices.Select(s => s.CreateExporter(mapStorage, _mapInfoViewModel.IsSubMap ? _mapInfoViewModel.SubMapInfo?.Identifier : null, exportAttributes, _loggerFactory, IncludeCycleData))
                                                                                         .ToArray()))
                      : new MapExporter(mapStorage, _mapInfoViewModel.IsSubMap ? _mapInfoViewModel.SubMapInfo?.Identifier : null, exportAttributes, _loggerFactory, IncludeCycleData);

                // Subscribed before Export so its progress percentages reach ExportProgress.
                _exporter.ProgressChanged += WhenProgressChanges;
                // Runs inside the using block, so the map storage stays open for the whole export
                // and is disposed afterwards.
                await _exporter.Export(ExportFilepath);
            }

            lock( this )
            {
                // The export has finished, so a cancel prompt still open no longer applies and is
                // dismissed.
                _cancelNotification?.Dismiss();
            }

            // A queue of maps gets a toast, which does not stop the next export. A single map gets
            // a notification whose Open action runs the exported file.
            if( Message?.Maps.Count > 1 )
            {
                // update the user about the progress but don't interrupt the export queue.
                await ToastNotification.ShowSuccess(string.Format(Resource.ExportOptionsViewModel_SelectOk_Export_saved_to__0_, ExportFilepath), Resource.ExportSuccessful);
            }
            else
            {
                await UserNotification.ShowSuccess(string.Format(Resource.ExportOptionsViewModel_SelectOk_Export_saved_to__0_, ExportFilepath), Resource.ExportSuccessful,
                                                   NotificationAction.ForAction(() => { ProcessUtilities.Execute(ExportFilepath); }, Resource.Open1),
                                                   NotificationAction.NoOp(Resource.Ok));
            }
        }
        catch( Exception ex )
        {
            // Logs the failure with the project name and shows the message; nothing is rethrown.
            Logger.LogError(ex, "Failed to export map {Map}", _mapInfoViewModel.SystemMapInfo.ProjectIdentifier.Name);
            await UserNotification.ShowError(ex.Message, Resource.ExportToolboxViewModel_SelectOk_Error_occurred_creating_CSV_file_);
        }
    }

    /// <summary>
    /// Wraps CanExport so that a service that throws is logged and treated as unable to export,
    /// instead of aborting the exporter choice.
    /// </summary>
    private async Task<bool> SupportsExport(IMapManagementService s, IMapStorageAccess mapStorageAccess, List<SpatialAttribute> exportAttributes, bool includeAdvancedData)
    {
        try
        {
            return await s.CanExport(mapStorageAccess, exportAttributes, ExportFilepath, includeAdvancedData);
        }
        catch( Exception ex )
        {
            Logger.LogError(ex, "{Type} does not support export", s.GetType().Name);
            return false;
        }
    }

    private void WhenProgressChanges(object sender, System.ComponentModel.ProgressChangedEventArgs args)
    {
        // Mirrors the exporter's percentage into the bound ExportProgress.
        ExportProgress = args.ProgressPercentage;
    }

    [SuppressMessage("JetBrains.ReSharper.Checks", "PatternIsRedundant")]
    private void WhenSelectedTraitsChange(object sender, NotifyCollectionChangedEventArgs e)
    {
        if( e.NewItems == null || e.NewItems.Count < SelectableTraits.Count )
        {
            SelectAll = false;
        }

        foreach( SpatialAttributeViewModel attribute in SelectableTraits )
        {
            attribute.IsSelected = SelectedTraits.Contains(attribute);
        }

        // Once every trait is selected, SelectAll is set; if this changes its value,
        // OnSelectAllChanged replaces the collection with a full new one.
        if( SelectedTraits.Count == SelectableTraits.Count )
        {
            SelectAll = true;
        }
    }

    /// <summary>
    /// True selects every trait in a new collection. False clears the selection only when all
    /// traits were selected, so turning SelectAll off after a single deselection keeps the other
    /// traits.
    /// </summary>
    partial void OnSelectAllChanged(bool value)
    {
        if( value )
        {
            // when SelectAll is true, then all demographic and calculated traits are selected.
            SelectedTraits = new ObservableCollection<SpatialAttributeViewModel>(SelectableTraits.Do(attribute => { attribute.IsSelected = true; }));
        }
        else if( SelectedTraits != null && SelectedTraits.Count == SelectableTraits.Count )
        {
            // when SelectAll was true and is now false, then clear all the demographic and calculated traits.
            SelectedTraits.ForEach(attribute => { attribute.IsSelected = false; });
            // A new empty collection is assigned rather than clearing the old one, so
            // OnSelectedTraitsChanged moves the handler to it.
            SelectedTraits = new ObservableCollection<SpatialAttributeViewModel>();
        }
    }

    /// <summary>
    /// Moves the CollectionChanged handler from the old collection to the new one so that only the
    /// current collection reports changes. Swapping the collection itself does not raise
    /// CollectionChanged, so the handler does not run on the swap.
    /// </summary>
    partial void OnSelectedTraitsChanged(ObservableCollection<SpatialAttributeViewModel> oldValue, ObservableCollection<SpatialAttributeViewModel> newValue)
    {
        if( oldValue != null )
        {
            oldValue.CollectionChanged -= WhenSelectedTraitsChange;
        }

        if( newValue != null )
        {
            newValue.CollectionChanged += WhenSelectedTraitsChange;
        }
    }
}
