/*
 * Shows the active grain gauge's live weight as a bar whose color comes from a heat map built from
 * the saved weight minimum and maximum. OnAppeared first drops any earlier gauge subscription,
 * then refreshes the bar, hands the data source to the base class and subscribes to weight
 * readings; Dispose undoes these subscriptions. The min, max and color table are loaded lazily
 * into fields and cleared together when either saved bound changes, so the next refresh reloads
 * them. Weight readings, bound changes and collector-piece moves all write to the same shared data
 * source view model.
 */
using System.Windows;
using System.Windows.Media;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;
using DorneBex.Core;
using DorneBex.Core.Caching;
using DorneBex.Mvvm;

#pragma warning disable CS8618 // Non-nullable field is uninitialized.

namespace ELBELIA.Devices.HSeriesGG.ViewModels;

[Injectable(InjectAs.Transient)]
public class RealTimeWeightDataViewModel : RealTimeDataViewModel<RealTimeWeightDataMessage>,
                                           IScreenChangeMessageDefaultProvider
{
    private readonly    INavigator                  _navigator;
    private readonly    IPluginAccessor             _pluginAccessor;
    private readonly    IMapStorageAccess           _storageAccess;
    private readonly    RealTimeDataSourceViewModel _weightDataSourceViewModel;
    /// <summary>
    /// Each brush is frozen, which makes it read-only so one cached instance can be reused for
    /// every request of the same color; the cache is created with a size argument of 100.
    /// </summary>
    private readonly    ConcurrentLruCache<Color, SolidColorBrush> _brushCache = new(c =>
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();

        return brush;
    }, 100);
    
    private SortedDictionary<double, Color> _colors = null!;
    /// <summary>
    /// Keeps the gauge whose weight event is subscribed, because H2 is looked up again on every
    /// read and may point elsewhere by the time Unhook runs.
    /// </summary>
    private IH2GrainGage? _hooked = null!;
    
    private double? _min;
    private double? _max;

    public RealTimeWeightDataViewModel(IPluginAccessor           pluginAccessor,
                                       IMapStorageAccess         storageAccess,
                                       INavigator                navigator,
                                       IAsyncDispatcher          dispatcher,
                                       ILoggerFactory            loggerFactory) : base(dispatcher,
                                                                                       loggerFactory)
    {
        _pluginAccessor      =  pluginAccessor ?? throw new ArgumentNullException(nameof(pluginAccessor));
        _storageAccess       =  storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
        _navigator           =  navigator ?? throw new ArgumentNullException(nameof(navigator));
        _navigator.CurrentCollectorPieceChanged += WhenCollectorPieceMoves;
        _storageAccess.SettingChanged        += WhenSettingChanges;
        
        // Uses whichever gauge is active when the object is built; if none is, the converter gets
        // null.
        var converter = new DisplayConverter(H2?.WeightDataSource);

        _weightDataSourceViewModel = new RealTimeDataSourceViewModel(converter,
                                                                     loggerFactory.CreateLogger<RealTimeDataSourceViewModel>());
    }
    
    protected double FullBucketThreshold => H2?.Commands.WeightSensor.FullBucketWeight.Value ?? 0;

    protected double MinWeightThreshold => H2?.MinimumWeightThreshold ?? 0;
    
    /// <summary>
    /// The trip marker applied only to gauge types this gauge family does not report (G6 in sweep
    /// mode, G6D), so it is placed at zero.
    /// </summary>
    protected double TripWeightThreshold => 0;

    /// <summary>
    /// Re-read on every access, so it is null whenever the active plot collector is not an
    /// IH2GrainGage.
    /// </summary>
    private IH2GrainGage? H2 => _pluginAccessor.Plugins.PlotCollectors.ActivePlotCollectorInterface as IH2GrainGage;

    public IScreenChangeMessage CreateScreenMessage()
    {
        return new RealTimeWeightDataMessage();
    }

    protected async ValueTask<SortedDictionary<double, Color>> GetColors()
    {
        // Built once, passing 9 to CreateColors, and reused until WhenSettingChanges clears it.
        return _colors ??= HeatMapColorProvider.CreateColors(await GetMin(),
                                                              await GetMax(),
                                                              9);
    }

    protected async ValueTask<double> GetMax()
    {
        // The stored value stays in use until a change to the saved maximum resets the field to
        // null.
        return _max ??= await HeatMapSpatialSettingsViewModel.GetSavedMaximum(ReservedTraits.WeightTrait, _storageAccess.Storage);
    }

    protected async ValueTask<double> GetMin()
    {
        return _min ??= await HeatMapSpatialSettingsViewModel.GetSavedMinimum(ReservedTraits.WeightTrait, _storageAccess.Storage);
    }

    public override async Task OnAppeared(RealTimeWeightDataMessage message)
    {
        await base.OnAppeared(message);
        
        // Detaching first means that appearing a second time does not add a second handler for the
        // same weight event.
        Unhook();
        await UpdateView();
        AddRealTimeData(_weightDataSourceViewModel);
        Hook();
    }
    
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        
        Unhook();

        _navigator.CurrentCollectorPieceChanged -= WhenCollectorPieceMoves;
        _storageAccess.SettingChanged        -= WhenSettingChanges;

        _weightDataSourceViewModel?.Dispose();
    }

    private async Task<Brush> GetColor(double value)
    {
        return _brushCache.Get(HeatMapColorProvider.GetColor(value : value,
                                                             min   : await GetMin(),
                                                             max   : await GetMax(),
                                                             await GetColors()));
    }

    private void Hook()
    {
        if (H2 is null)
        {
            return;
        }

        if (_hooked is not null)
        {
            Logger.LogWarning("Already attached to {Hooked}. Unhooking and attaching to {H2}", _hooked, H2);
            Unhook();
        }
        
        _hooked                                                           =  H2;
        _hooked.DiagnosticModule.Weight.ValueReceived += WhenWeightDataReceived;
    }

    private void Unhook()
    {
        if (_hooked is null)
        {
            return;
        }
        
        //unhook old
        _hooked.DiagnosticModule.Weight.ValueReceived -= WhenWeightDataReceived;
        _hooked                                    =  null;
    }

    private async Task UpdateView()
    {
        // Treats a missing gauge (null) the same as a disabled one, and skips the whole refresh.
        if (H2?.IsEnabled != true)
        {
            Logger.LogWarning("Real time data view was not cleaned up and device was not available");
            return;
        }
        
        var min = await GetMin();
        var max = await GetMax();
        
        // Colors the bar from the value already stored on the data source, so callers must set
        // Value before calling this.
        _weightDataSourceViewModel.BarColor = await GetColor(_weightDataSourceViewModel.Value);

        _weightDataSourceViewModel.TextBrush = HeatMapSpatialStyleMaker.GetTextBrush(_weightDataSourceViewModel.Value, min, max);
        
        _weightDataSourceViewModel.MinValue = min;
        _weightDataSourceViewModel.MaxValue = max;

        _weightDataSourceViewModel.MidMarkerValue = TripWeightThreshold;
        _weightDataSourceViewModel.MaxMarkerValue = FullBucketThreshold;
        _weightDataSourceViewModel.MinMarkerValue = MinWeightThreshold;
        
        // The full-bucket marker was hidden only in a preplanted mode, which collection modes here do not have.
        _weightDataSourceViewModel.MaxMarkerVisibility = Visibility.Visible;
        
        if (_navigator.CurrentCollectorPiece is not null)
        {
            // Shows only the first collector of the current piece; indexing with 0 requires the
            // piece to have at least one collector.
            _weightDataSourceViewModel.DisplayPlotPosition = _navigator.CurrentCollectorPiece.Collectors[0].ToDisplay(_storageAccess);
        }
    }

    private void WhenCollectorPieceMoves(object? sender, CurrentCollectorPieceChangedEventArgs e)
    {
        // A null current piece leaves the last shown position unchanged.
        if (e.Current is null) return;
        var position = e.Current.Collectors[0];

        _weightDataSourceViewModel.DisplayPlotPosition = position.ToDisplay(_storageAccess);
    }

    private async void WhenSettingChanges(object? sender, SettingChangedEventArgs e)
    {
        // Only the weight trait's maximum and minimum keys trigger work; every other setting is
        // ignored.
        if (e.Name.Equals(HeatMapSpatialSettingsViewModel.GetMaximumKey(ReservedTraits.WeightTrait))
            || e.Name.Equals(HeatMapSpatialSettingsViewModel.GetMinimumKey(ReservedTraits.WeightTrait)))
        {
            // All three are cleared together because the color table is derived from min and max;
            // clearing only the bounds would leave colors scaled to the old range.
            _min    = null;
            _max    = null;
            _colors = null;

            await e.HandleAsync(async () => await UpdateView());
        }
    }

    private async void WhenWeightDataReceived(object? sender, DevicePropertyValueReceivedEventArgs e)
    {
        var current = Convert.ToDouble(e.Value);

        // Readings within 0.1 of the shown value are ignored: with 10.0 shown, 10.05 causes no
        // refresh, while 10.2 sets Value and redraws.
        if (Math.Abs(current - _weightDataSourceViewModel.Value) > 0.1)
        {
            _weightDataSourceViewModel.Value = current;

            await e.HandleAsync(async () => await UpdateView());
        }
    }
}
