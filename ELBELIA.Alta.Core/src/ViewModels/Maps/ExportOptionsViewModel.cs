/*
 * Drives a lightbox that exports map attributes to an Excel workbook. OnAppeared loads the map
 * info to build a default path in the exports folder and fills the selectable list with a yield
 * entry plus visible integer and float traits. Changes to the selection keep each entry's
 * IsSelected flag in step and recheck whether Ok can run. Ok gets an exporter from the factory
 * and, on a background task, exports yield first and then one heat map per selected trait, while
 * ExportProgress combines per-attribute counts with the exporter's ProgressChanged events.
 * Cancellation goes through a shared token source, and after a successful export the file is
 * opened through ProcessStarter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Map.Excel;
using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Win32;
using System.Diagnostics;
using DorneBex.Mvvm;

namespace ELBELIA.Alta.ViewModels.Maps;

[DorneBex.Core.Injectable(DorneBex.Core.InjectAs.Transient)]
public sealed partial class ExportOptionsViewModel : ScreenViewModel<ExportOptionsMessage>
{
    /// <summary>
    /// Stored repetitive-id settings are read back with ParseExact using this format, so a value
    /// stored in any other form throws FormatException.
    /// </summary>
    private const string DATE_TIME_FORMAT = "o"; //round-trip pattern

    public const string SUB_MAP_KEY = "Map";

    [ObservableProperty]
    private string _headerText = Resource.ExportOptionsViewModel__HeaderText_Export_Options;

    [ObservableProperty]
    private bool _interpolateColors = true;

    [ObservableProperty]
    private bool _exporting;

    [ObservableProperty]
    private int _exportProgress;

    [ObservableProperty]
    private string _filepath = null!;

    [ObservableProperty]
    private IList<SpatialAttributeViewModel> _selectableAttributes = null!;
    
    /// <summary>
    /// The generated notification fires only when the whole collection is replaced; adds and
    /// removes reach OkCommand through WhenSelectedAttributesChange.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OkCommand))]
    private ObservableCollection<SpatialAttributeViewModel> _selectedAttributes = [];

    /// <summary>
    /// Cleared when the user cancels and dismissed after a successful export.
    /// </summary>
    private UserNotification? _cancelQuestion;
    private readonly IMapStorageAccess _storageAccess;
    private readonly ISettings _settings;
    
    /// <summary>
    /// A new source is created for each Ok run and is shared with CancelExport so the user can stop
    /// the background export.
    /// </summary>
    private CancellationTokenSource? _tokenSource;

    /// <summary>
    /// _exported counts finished attributes and _totalExports is the selection size at the start of
    /// Ok; both feed the percentage math.
    /// </summary>
    private int _exported;
    private int _totalExports;

    /// <summary>
    /// Settable so another factory, for example one that overrides GetExcelExporter, can supply the
    /// exporter.
    /// </summary>
    public ExporterFactory MapExporterFactory { get; set; } = new();

    public IProcessStarter ProcessStarter { get; set; } = new ProcessMaker();

    public ExportOptionsViewModel(IMapStorageAccess storageAccess, ISettings settings)
    {
        _storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // The partial change hooks run only when the collection is reassigned, so the initial
        // collection is subscribed here.
        _selectedAttributes.CollectionChanged += WhenSelectedAttributesChange;
    }

    public SubMapIdentifier? SubMapIdentifier { get; private set; }

    public static ExportOptionsMessage GetLightboxMessage(SubMapIdentifier? subMapIdentifier = null)
        => new(subMapIdentifier);
    
    public override async Task OnAppeared(ExportOptionsMessage message)
    {
        await base.OnAppeared(message);

        // The lightbox cannot open without a loaded map, because the default file name comes from
        // the map info.
        var mapInfo = await _storageAccess.CachedStorage.GetMapInfo()
            ?? throw new InvalidOperationException(Resource.Storage_manager_must_be_loaded_with_a_map_in_order_for_the_export_options_lightbox_to_load);

        var filepath = MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.Exports);
        // For a map named North40 the default becomes North40.xlsx inside the exports folder.
        Filepath = filepath.CombineWithFilePath(mapInfo.Name + ".xlsx");

        SubMapIdentifier = message?.SubMapIdentifier;

        var traits = await _storageAccess.CachedStorage.GetAllTraits();
        // Yield is always the first entry; if GetAllTraits returns null, the null-coalescing
        // fallback leaves yield as the only choice.
        SelectableAttributes = [new SpatialAttributeViewModel(ReservedStatistics.Yield),
                                 ..traits?.Where(trait => trait.DataType is DataType.Int or DataType.Float
                                                         && trait.Hidden == false)
                                 .Select(trait => new SpatialAttributeViewModel(trait)) ?? []];
    }

    [RelayCommand]
    private void Browse()
    {
        // Filepath only changes when the dialog returns true, so closing the dialog keeps the
        // previous path.
        var folderPicker = new SaveFileDialog
        {
            OverwritePrompt = true,
            AddExtension = true,
            Filter = Resource.ExcelFileFilter,
            DefaultExt = "xlsx",
            InitialDirectory = MirusPaths.Current.GetSpecialPath(MirusPaths.SpecialPath.Exports)
        };
        if (folderPicker.ShowDialog() is true)
        {
            Filepath = folderPicker.FileName;
        }
    }

    [RelayCommand]
    private void CancelExport()
    {
        _cancelQuestion = null;
        // Cancelling the token makes the running export throw OperationCanceledException, which Ok
        // handles.
        _tokenSource?.Cancel();
    }

    private bool CanSelectOk() =>
        !string.IsNullOrWhiteSpace(Filepath)
        && SelectedAttributes?.Count > 0;

    [RelayCommand]
    private Task Close() => Message.TryHide();

    private Task<double> GetMaximum(Trait trait) =>
        HeatMapSpatialSettingsViewModel.GetSavedMaximum(trait, _storageAccess.Storage);

    private Task<double> GetMinimum(Trait trait) =>
        HeatMapSpatialSettingsViewModel.GetSavedMinimum(trait, _storageAccess.Storage);

    /// <summary>
    /// Non-repetitive traits get None. Weight and Moisture use their saved spatial setting. Any
    /// other repetitive trait uses the first id from GetRepetitiveIds, or None when there are none.
    /// </summary>
    private async Task<RepetitiveId> GetRepetitiveId(Trait trait)
    {
        if (trait.Repetitive is false)
        {
            return RepetitiveId.None;
        }
        var settingKey = trait.Name switch
        {
            "Weight" => ReservedSettings.WeightSpatialSelectedRepId,
            "Moisture" => ReservedSettings.MoistureSpatialSelectedRepId,
            _ => null
        };
        if (settingKey is not null)
        {
            // The stored text is parsed with the current culture and the round-trip format, then
            // converted to a RepetitiveId.
            var repId = await _storageAccess.CachedStorage.GetSetting(settingKey,
                                                                      val => (RepetitiveId)DateTime.ParseExact(val,
                                                                       DATE_TIME_FORMAT,
                                                                       System.Globalization.CultureInfo.CurrentCulture));
            return repId;
        }

        var ids = await _storageAccess.CachedStorage.GetRepetitiveIds(trait.Name, true);
        return ids?.FirstOrDefault() ?? RepetitiveId.None;
    }

    /// <summary>
    /// Weight, Moisture and TestWeight use the grain gage units. Other traits use raw, metric and
    /// English units when all three are set, raw only when just the raw unit is set, and otherwise
    /// Unit.None.
    /// </summary>
    private static Devices.DeviceProperties.DevicePropertyUnits GetUnits(Trait? trait)
    {
        return trait?.Name switch
        {
            "Weight" => Devices.DeviceProperties.GrainGageDataUnits.WeightDataSourceUnits,
            "Moisture" => Devices.DeviceProperties.GrainGageDataUnits.MoistureDataSourceUnits,
            "TestWeight" => Devices.DeviceProperties.GrainGageDataUnits.TestWeightDataSourceUnits,
            _ => trait is not null && trait.RawUnit is not null && trait.EnglishUnit is not null && trait.MetricUnit is not null
                    ? new(trait.RawUnit, trait.MetricUnit, trait.EnglishUnit)
                    : trait is not null && trait.RawUnit is not null ? new Devices.DeviceProperties.DevicePropertyUnits(trait.RawUnit)
                    : new(DorneBex.Core.Units.Unit.None)
        };
    }

    [RelayCommand(CanExecute = nameof(CanSelectOk))]
    private async Task Ok()
    {
        // The exporter gets the display units, the optional sub-map and the interpolation choice,
        // so these options are fixed for the whole run.
        var exporter = MapExporterFactory.GetExcelExporter(_storageAccess.Storage,
                                                           Devices.DeviceProperties.DevicePropertyFormatter.DisplayUnits,
                                                           SubMapIdentifier,
                                                           InterpolateColors);
        exporter.ProgressChanged += OnExportProgressChanged;

        _totalExports = SelectedAttributes.Count;
        // A copy is taken so the yield entry can be removed from the work list without changing
        // SelectedAttributes.
        var toExport = new List<SpatialAttributeViewModel>(SelectedAttributes);
        _exported = 0;
        ExportProgress = 0;
        Exporting = true;
        // The 30-minute timeout cancels the token just as a user cancel does, so it also ends in
        // the cancelled branch.
        _tokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        try
        {
            await Task.Run(async () =>
                                 {
                                     var yieldAttrib = SelectedAttributes.FirstOrDefault(attrib 
                                                                                            => attrib.Attribute.Equals(ReservedStatistics.Yield));
                                     if (yieldAttrib is not null)
                                     {
                                         var yieldSettings = _settings.YieldSettings;

                                         var trait = await _storageAccess.CachedStorage.GetTrait("Weight");
                                         // For a repetitive Weight trait, the saved yield rep id
                                         // is used. If that value equals default(DateTime), the
                                         // first repetitive Weight id is used instead, and the
                                         // export is marked as forage yield.
                                         if (trait is not null && trait.Repetitive)
                                         {
                                             var repId = await _storageAccess.CachedStorage.GetSetting("Yield__Spatial__RepId",
                                                                                                       val => (RepetitiveId)DateTime.ParseExact(val,
                                                                                                       DATE_TIME_FORMAT,
                                                                                                       System.Globalization.CultureInfo.CurrentCulture));
                                             yieldSettings = yieldSettings with
                                             {
                                                 RepetitiveId = repId != default(DateTime)
                                                                    ? repId
                                                                    : (await _storageAccess.CachedStorage.GetRepetitiveIds(trait.Name, true)).FirstOrDefault(),
                                                 IsForageYield = true
                                             };
                                         }

                                         await exporter.ExportYieldMap(Filepath, yieldSettings, _tokenSource.Token);
                                         ++_exported;
                                         // For example, after the first of 4 attributes, 1/4*100
                                         // gives 25.
                                         ExportProgress = (int)(((double)_exported / _totalExports) * 100);

                                         toExport.Remove(yieldAttrib);
                                     }

                                     // This checks for cancellation between the yield export and
                                     // the trait loop.
                                     _tokenSource.Token.ThrowIfCancellationRequested();
                                     foreach (var attrib in toExport)
                                     {
                                         // Attributes that are not traits export nothing here, but
                                         // they still count toward progress.
                                         if (attrib.SpatialAttributeType == SpatialAttributeType.Trait)
                                         {
                                             var trait = (Trait)attrib.Attribute;
                                             // The min and max come from the saved heat map
                                             // settings for the trait, so the exported colors
                                             // match the on-screen scale.
                                             var min = await GetMinimum(trait);
                                             var max = await GetMaximum(trait);
                                             var units = GetUnits(trait);
                                             var repId = RepetitiveId.None;
                                             if (trait.Repetitive)
                                             {
                                                 repId = await GetRepetitiveId(trait);
                                             }

                                             await exporter.ExportHeatMap(Filepath, trait, min, max, units, repId, _tokenSource.Token);
                                         }

                                         ++_exported;
                                         ExportProgress = (int)(((double)_exported / _totalExports) * 100);
                                         _tokenSource.Token.ThrowIfCancellationRequested();
                                     }
                                 },
                                 _tokenSource.Token);
        }
        catch (Exception ex)
        {
            // On cancellation the lightbox closes, a warning is shown and ExportCancelled is
            // raised. Other errors show their message and leave the lightbox open.
            if (ex is OperationCanceledException)
            {
                await Close();
                await UserNotification.ShowWarning(Resource.ExportOptionsViewModel_SelectOk_The_map_export_was_cancelled,
                                                   Resource.ExportOptionsViewModel_SelectOk_Export_cancelled);
                ExportCancelled?.Invoke(this, EventArgs.Empty);
                return;
            }
            await UserNotification.ShowError(ex.Message, Resource.Error);
            return;
        }
        finally
        {
            // Runs on every path so the busy state is always cleared, even after an error or a
            // cancel.
            Exporting = false;
        }
        _cancelQuestion?.Dismiss();

        await UserNotification.ShowSuccess(string.Format(Resource.ExportOptionsViewModel_SelectOk_Export_saved_to__0_, Filepath), Resource.ExportSuccessful);
        await Close();
        // The finished workbook is opened only after the success message and the close have
        // completed.
        ProcessStarter.Start(Filepath);
    }

    public event EventHandler? ExportCancelled;

    /// <summary>
    /// Scales the exporter's percentage by the share of attributes reached so far. For example,
    /// with _exported=1, _totalExports=4 and 50 percent reported, add is 0.5 and ExportProgress
    /// becomes 25.
    /// </summary>
    private void OnExportProgressChanged(object? sender, System.ComponentModel.ProgressChangedEventArgs e)
    {
        double add = (_exported + 1d) / _totalExports;
        ExportProgress = (int)(e.ProgressPercentage * add);
    }

    private void WhenSelectedAttributesChange(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Each selectable entry's flag is set from membership in the current selection, so removed
        // entries become unselected again.
        foreach (var attrib in SelectableAttributes)
        {
            attrib.IsSelected = SelectedAttributes.Contains(attrib);
        }
        OkCommand.InvalidateCanExecute();
    }

    /// <summary>
    /// The handler is removed from a replaced collection so that it stops driving IsSelected and
    /// OkCommand.
    /// </summary>
    partial void OnSelectedAttributesChanging(ObservableCollection<SpatialAttributeViewModel> oldValue, ObservableCollection<SpatialAttributeViewModel> newValue)
    {
        if (oldValue is not null)
        {
            oldValue.CollectionChanged -= WhenSelectedAttributesChange;
        }
    }

    /// <summary>
    /// The handler is attached to the new collection, pairing with the removal above.
    /// </summary>
    partial void OnSelectedAttributesChanged(ObservableCollection<SpatialAttributeViewModel> value)
    {
        if (value is not null)
        {
            value.CollectionChanged += WhenSelectedAttributesChange;
        }
    }

    /// <summary>
    /// GetExcelExporter is virtual so a subclass can return another IExcelMapExporter.
    /// </summary>
    public class ExporterFactory
    {
        public virtual IExcelMapExporter GetExcelExporter(IMapStorage storage, Devices.DeviceProperties.Units units, SubMapIdentifier? subMapIdentifier = null, bool interpolate = false)
            => new ExcelMapExporter(storage, units, subMapIdentifier, interpolate);
    }

    /// <summary>
    /// Opens the exported file, which lets the call in Ok be swapped out.
    /// </summary>
    public interface IProcessStarter
    {
        void Start(string filepath);
    }

    public class ProcessMaker : IProcessStarter
    {
        /// <summary>
        /// Passes the path to ProcessUtilities.Execute.
        /// </summary>
        public void Start(string filepath)
            => ProcessUtilities.Execute(filepath);
    }
}
