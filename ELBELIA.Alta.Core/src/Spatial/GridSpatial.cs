/*
 * Colours and labels plots of a field map in a grid layout, and tells the map view when plots or
 * the whole map must be redrawn. The private constructor subscribes to storage events for
 * template, trait data and quick notes, and to collector-piece changes when a navigator is given.
 * Create then loads the current template and derives the repetitive flags before handing the
 * instance out. The chosen attribute is stored in the shared GridPlotText. Setting it rebuilds the
 * legend, raises MapInvalidated and drops the cached settings. Plot styles depend on that
 * attribute and on the current and next collector pieces. Dispose removes every subscription the
 * constructor made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Spatial;

/// <summary>
///     Provides grid formatting of a <see cref="ParcelMap" />.
/// </summary>
public class GridSpatial : ViewModelBase, ISpatialProvider, IDisposable
{
    public static double TotalTimeGettingPlotStyle;

    public static double TotalTimeGettingSpatialStyle;

    private readonly ILoggerFactory _loggerFactory;
    private readonly INavigator _navigator;
    private readonly GridPlotText _plotText;
    private readonly IMapStorageAccess _storageAccess;
    private readonly IAsyncDispatcher _dispatcher;

    /// <summary>
    /// Template read by Create and replaced on each template change; InvalidateTemplate derives the
    /// two repetitive flags below from it.
    /// </summary>
    private Template _currentTemplate;
    private bool _hasRepetitiveDatasources;
    private bool _hasRepetitiveTraits;
    private MapProjectContext _mapContext;
    /// <summary>
    /// Lazily built settings, present only for a repetitive trait; the CurrentAttribute setter
    /// clears them so they are rebuilt for the next attribute.
    /// </summary>
    private ISpatialSettingsViewModel _settings;

    private GridSpatial(
        IMapStorageAccess storageAccess,
#pragma warning disable CA1801
        GridPlotText plotText,
        INavigator navigator,
#pragma warning restore CA1801
        IAsyncDispatcher dispatcher,
        ILoggerFactory loggerFactory)
    {
        // A caller-supplied plot text lets the owner share the same attribute and settings;
        // otherwise a private one is created over the same storage.
        _plotText = plotText ?? new GridPlotText(storageAccess);

        _storageAccess = storageAccess ?? throw new ArgumentNullException(nameof(storageAccess));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        // The navigator is optional; without it no collector-piece borders are drawn and no
        // collector-piece events are handled.
        if (navigator is not null)
        {
            _navigator = navigator;
            _navigator.CurrentCollectorPieceChanged += OnCollectorPieceChanged;
        }

        Legend = new DefaultSpatialLegendViewModel(this, storageAccess.MapContext, dispatcher);

        // These subscriptions are removed in Dispose; while they stay attached, the storage events
        // keep this instance reachable.
        _storageAccess.TemplateChanged += OnTemplateChanged;
        _storageAccess.TraitDataChanged += OnTraitDataChanged;
        _storageAccess.QuickNoteChanged += OnQuickNoteChanged;
    }

    /// <summary>
    ///     Gets or sets the current attribute by which to format the map.
    /// <para>
    ///     This can be a <see cref="Trait" /> or an <see cref="Identifier" />. It can also be the well known identifier of
    ///     <see cref="ReservedIdentifiers.RangeRowIdentifier"/> for standard range-row positions.
    /// </para>
    /// </summary>
    public object CurrentAttribute
    {
        get
        {
            if (_plotText is not null)
            {
                return _plotText.CurrentIdentifier;
            }

            return ReservedIdentifiers.RangeRowIdentifier;
        }

        set
        {
            // Reference comparison, so only assigning the very same object is ignored.
            if (value == _plotText.CurrentIdentifier)
            {
                return;
            }

            var oldAttribute = _plotText.CurrentIdentifier as Identifier;
            _plotText.CurrentIdentifier = value;
            Legend.CreateLegend();
            // A text-only invalidation is raised only when switching from one Identifier to
            // another, since both then yield plain text values; any switch involving a trait or
            // the range-row attribute asks for a full redraw.
            if (value is Identifier && oldAttribute is not null)
            {
                NotifyMapInvalidated(true);
            }
            else
            {
                NotifyMapInvalidated(false);
            }

            // Detaching before dropping the cached settings stops the old settings from
            // invalidating the map after the attribute has changed.
            if (_settings is not null)
            {
                _settings.SettingsChanged -= WhenSettingsChange;
            }

            _settings = null;

            // Tells bindings to read Settings again, which rebuilds it for the new attribute or
            // returns null.
            OnPropertyChanged(nameof(Settings));
        }
    }

    /// <summary>
    ///     Gets the current map context.
    /// </summary>
    public MapProjectContext MapContext => _mapContext ?? (_mapContext = _storageAccess.MapContext);

    /// <summary>
    ///     Occurs when the map settings within this spatial change such that the whole map must be invalidated and redrawn.
    /// </summary>
    public event EventHandler<SpatialMapInvalidatedEventArgs> MapInvalidated;

    /// <inheritdoc />
    public event EventHandler<SpatialPlotInvalidatedEventArgs> PlotInvalidated;

    /// <summary>
    ///     Loads the spatial.
    /// </summary>
    public Task Load() => Task.CompletedTask;

    /// <summary>
    ///     Notifies that the <see cref="MapInvalidated" /> event should be raised.
    /// </summary>
    public void NotifyMapInvalidated()
    {
        NotifyMapInvalidated(false);
    }

    #region Implementation of ISpatialProvider

    /// <inheritdoc />
    public ISpatialLegendViewModel Legend { get; }

    /// <inheritdoc />
    public ISpatialSettingsViewModel Settings
    {
        get
        {
            if (_settings is not null)
            {
                return _settings;
            }

            // Only a repetitive trait gets settings. The same object is handed to the plot text so
            // that text and style both read one selected repetitive id; for any other attribute
            // this returns null.
            if (CurrentAttribute is Trait and {Repetitive: true} trait)
            {
                _settings = _plotText.SpatialSettings = new HeatMapSpatialSettingsViewModel(_storageAccess, trait, _dispatcher, _loggerFactory);
                _settings.SettingsChanged += WhenSettingsChange;
            }

            return _settings;
        }
    }

    /// <inheritdoc />
    public Tuple<string, string> GetDisplayPlot(PlotKey plotKey)
    {
        if (_plotText is null)
        {
            return new Tuple<string, string>(string.Empty, string.Empty);
        }

        var mapContext = MapContext;
        var converter = _storageAccess.PlotDisplayConverter;
        // Without a map context or converter nothing can be clamped or converted, so empty range
        // and row strings are returned.
        if (mapContext == null || converter == null)
        {
            return new Tuple<string, string>(string.Empty, string.Empty);
        }

        return GetDisplayPlot(plotKey, MapContext, _storageAccess.PlotDisplayConverter);
    }

    /// <inheritdoc />
    public async ValueTask<SpatialStyle> GetPlotStyle(PlotKey plotKey)
    {
        // Before storage has loaded, every plot is drawn with the default style.
        if (_storageAccess?.IsLoaded != true)
        {
            return SpatialStyle.Default;
        }

        if (IsOutSideSubMap(plotKey))
        {
            return SpatialStyle.OutsideSubmap;
        }

        PlotStyle plotStyle;
        SpatialStyle spatialStyle;

        // With a trait selected, the colour only shows whether the plot has data for the trait. A
        // repetitive trait reads the id chosen in the settings, or today when none is chosen.
        if (CurrentAttribute is Trait trait)
        {
            var repetitiveId = trait.Repetitive
                ? _plotText?.SpatialSettings?.RepetitiveIds?.DisplayValue ?? RepetitiveId.Today
                : RepetitiveId.None;

            var traitData = await _storageAccess.CachedStorage.GetPlotData(new TraitDataKey(trait.Name, repetitiveId, plotKey));
            if (traitData is null)
            {
                // A plot in the current collector piece keeps its green border even when it has no
                // data.
                if (CollectorPieceContainsPlotKey(plotKey))
                {
                    return new SpatialStyle(SpatialStyle.Default.TextBrush, SpatialStyle.Default.FillColors)
                    {
                        BorderBrush = System.Windows.Media.Colors.ForestGreen,
                        BorderThickness = 4
                    };
                }

                return SpatialStyle.Default;
            }

            if (CollectorPieceContainsPlotKey(plotKey))
            {
                return new SpatialStyle(System.Windows.Media.Brushes.White, new[] {SpatialStyleMaker.CombineObservationsOnlyColor})
                {
                    BorderBrush = System.Windows.Media.Colors.ForestGreen,
                    BorderThickness = 4
                };
            }

            return new SpatialStyle(System.Windows.Media.Brushes.White, new[] {SpatialStyleMaker.CombineObservationsOnlyColor});
        }

        // Without a trait, the style comes from the shared style maker, guided by the template
        // flags for repetitive traits and data sources.
        plotStyle = await SpatialStyleMaker.GetPlotStyle(plotKey, _storageAccess, _hasRepetitiveTraits, _hasRepetitiveDatasources);
        spatialStyle = SpatialStyleMaker.GetSpatialStyle(plotStyle);

        // The current piece takes precedence: a plot in both pieces gets the green border of
        // thickness 4, not the grey one of thickness 3.
        if (CollectorPieceContainsPlotKey(plotKey))
        {
            spatialStyle.BorderThickness = 4;
            spatialStyle.BorderBrush = System.Windows.Media.Colors.ForestGreen;
        }
        else if (NextCollectorPieceContainsPlotKey(plotKey))
        {
            spatialStyle.BorderThickness = 3;
            spatialStyle.BorderBrush = System.Windows.Media.Colors.DarkGray;
        }

        return spatialStyle;
    }

    /// <inheritdoc />
    public async ValueTask<string> GetPlotText(PlotKey plotKey)
    {
        return _plotText is null ? string.Empty : await _plotText.GetPlotText(plotKey);
    }

    /// <inheritdoc />
    public void NotifyPlotsInvalidated(params PlotKey[] invalidatedPlots)
    {
        PlotInvalidated?.Invoke(this, new SpatialPlotInvalidatedEventArgs(invalidatedPlots));
    }

    #endregion

    /// <summary>
    ///     Creates a new grid spatial using context from the specified <paramref name="storageAccess" />.
    /// </summary>
    /// <param name="storageAccess">The storage.</param>
    /// <param name="plotText">The plot text provider to use. Optional.</param>
    /// <param name="navigator">Optional. The navigator that provides the current collector piece.</param>
    /// <param name="dispatcher">The dispatcher to use.</param>
    /// <param name="loggerFactory">The logger factory to use when creating spatial settings.</param>
    /// <returns>Completes asynchronously.</returns>
    public static async Task<GridSpatial> Create(
        IMapStorageAccess storageAccess,
#pragma warning disable CA1801
        GridPlotText plotText,
        INavigator navigator,
#pragma warning restore CA1801
        IAsyncDispatcher dispatcher,
        ILoggerFactory loggerFactory)
    {
        // The template is awaited here because a constructor cannot await. InvalidateTemplate runs
        // before the instance is returned, so the flags are set before the first style request.
        var spatial = new GridSpatial(storageAccess, plotText, navigator, dispatcher, loggerFactory)
        {
            _currentTemplate = await storageAccess.CachedStorage.GetCurrentTemplate()
        };
        spatial.InvalidateTemplate();
        return spatial;
    }

    /// <summary>
    ///     Gets the display plot values for the specified <see cref="PlotKey" />.
    /// </summary>
    /// <param name="plotKey">The plot key to get the display plot value for.</param>
    /// <param name="mapContext">The map context to use.</param>
    /// <param name="converter">The display converter to use.</param>
    /// <returns>A tuple with display range and row respectively.</returns>
    public static Tuple<string, string> GetDisplayPlot(PlotKey plotKey, MapProjectContext mapContext, PhysicalToDisplayConverter converter)
    {
        #region Clamp the plot key to the map context as we have clients storing out of bound plots

        // Clamps each coordinate into 1..size and writes it back into plotKey; for example, with
        // 10 ranges deep a range of 12 becomes 10 and a range of 0 becomes 1.
        if (plotKey.PlotRange > mapContext.MapSize.RangesDeep)
        {
            plotKey.PlotRange = mapContext.MapSize.RangesDeep;
        }
        else if (plotKey.PlotRange < 1)
        {
            plotKey.PlotRange = 1;
        }

        if (plotKey.PlotRow > mapContext.MapSize.RowsWide)
        {
            plotKey.PlotRow = mapContext.MapSize.RowsWide;
        }
        else if (plotKey.PlotRow < 1)
        {
            plotKey.PlotRow = 1;
        }

        #endregion

        var extraText = string.Empty;
        var displayPosition = converter.CalculateDisplayPosition(new PlotPosition(plotKey.PlotRange, plotKey.PlotRow));

        // On four-row maps an even physical row gets an "x" after its display row, so physical row
        // 2 shows as the converted row followed by "x".
        if (mapContext.MapType == MapType.FourRow && plotKey.PlotRow % 2 == 0)
        {
            extraText = "x";
        }

        return new Tuple<string, string>(
            displayPosition.Range.ToString(CultureInfo.InvariantCulture),
            $"{displayPosition.Row}{extraText}");
    }

    /// <summary>
    ///     Returns <see langword="true"/> if the specified plot is outside of the specified sub map context.
    /// </summary>
    /// <param name="plotKey">The plot key to evaluate.</param>
    /// <param name="subMapContext">The sub map context.</param>
    public static bool IsOutSideSubMap(PlotKey plotKey, SubMapContext subMapContext)
    {
        // With no sub map the whole map is in view, so nothing is outside it; a null plot key, by
        // contrast, always counts as outside.
        if (subMapContext is null)
        {
            return false;
        }

        if (plotKey is null)
        {
            return true;
        }

        return SubMapInfo.IsOutSideSubMap(new PlotPosition(plotKey.PlotRange, plotKey.PlotRow), subMapContext);
    }

    /// <summary>
    ///     Notifies that the <see cref="MapInvalidated" /> event should be raised.
    /// </summary>
    /// <param name="textChangeOnly">
    ///     Indicates if only the plot text changed - this can be used by clients to avoid
    ///     recalculating rendering boxes for a given plot.
    /// </param>
    public void NotifyMapInvalidated(bool textChangeOnly)
    {
        MapInvalidated?.Invoke(this, new SpatialMapInvalidatedEventArgs { TextChangeOnly = textChangeOnly });
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        _storageAccess.TemplateChanged -= OnTemplateChanged;
        _storageAccess.TraitDataChanged -= OnTraitDataChanged;
        _storageAccess.QuickNoteChanged -= OnQuickNoteChanged;
        if (_navigator is not null)
        {
            _navigator.CurrentCollectorPieceChanged -= OnCollectorPieceChanged;
        }
    }

    private bool CollectorPieceContainsPlotKey(PlotKey plotKey)
    {
        return _navigator?.CurrentCollectorPiece?.Collectors?.Any(item => item.Range == plotKey.PlotRange && item.Row == plotKey.PlotRow) == true;
    }

    private void InvalidateTemplate()
    {
        // Without a template, both flags are set to true so that the style maker accounts for
        // repetitive data.
        if (_currentTemplate is null)
        {
            _hasRepetitiveDatasources = true;
            _hasRepetitiveTraits = true;
            return;
        }

        _hasRepetitiveDatasources = false;
        _hasRepetitiveTraits = false;

        if (_currentTemplate is not null)
        {
            if (_currentTemplate.DataSourcesAndDependencies.Keys.Any(trait => trait.Repetitive))
            {
                _hasRepetitiveDatasources = true;
            }

            if (_currentTemplate.CustomTraits.Any(trait => trait.Repetitive))
            {
                _hasRepetitiveTraits = true;
            }
        }
    }

    private bool IsOutSideSubMap(PlotKey plotKey)
    {
        return IsOutSideSubMap(plotKey, _storageAccess.MapContext.SubMapContext);
    }

    private bool NextCollectorPieceContainsPlotKey(PlotKey plotKey)
    {
        if (_navigator?.CurrentCollectorPiece is null)
        {
            return false;
        }

        var nextPiece = _navigator.PeekNextCollectorPiece();
        return nextPiece is not null && nextPiece.Collectors.Any(plot => plot.Range == plotKey.PlotRange && plot.Row == plotKey.PlotRow);
    }

    [SuppressMessage("ReSharper", "AsyncVoidLambda")]
    private void OnCollectorPieceChanged(object sender, CurrentCollectorPieceChangedEventArgs e)
    {
        // Collects every plot whose border may change: the old piece, the old piece's follow-on
        // plots from the navigator, the new piece and the new next piece.
        var invalidate = new List<PlotKey>();

        if (e.Previous is not null)
        {
            invalidate.AddRange(e.Previous.Collectors.Select(item => new PlotKey(item)));
            invalidate.AddRange(_navigator.GetNextList(e.Previous.CurrentPrimaryCollector, e.Previous.NumberOfCollecters).Select(p => new PlotKey(p)));
        }

        if (e.Current is not null)
        {
            invalidate.AddRange(e.Current.Collectors.Select(item => new PlotKey(item)));
        }

        var next = _navigator?.PeekNextCollectorPiece();
        if (next is not null)
        {
            invalidate.AddRange(next.Collectors.Select(plot => new PlotKey(plot)));
        }

        // Distinct drops keys that are equal under PlotKey equality, and all changed plots go out
        // in one PlotInvalidated event.
        NotifyPlotsInvalidated(invalidate.Distinct().ToArray());
    }

    private void OnQuickNoteChanged(object sender, QuickNoteChangedEventArgs e)
    {
        NotifyPlotsInvalidated(e.PlotKey);
    }

    [SuppressMessage("ReSharper", "AsyncVoidLambda")]
    private void OnTemplateChanged(object sender, TemplateChangedEventArgs e)
    {
        // The legend is rebuilt before the new template is stored; neither step raises an
        // invalidation event, so plots keep their styles until the next redraw.
        Legend.CreateLegend();
        _currentTemplate = e.Template;
        InvalidateTemplate();
    }

    private void OnTraitDataChanged(object sender, PlotDataChangedEventArgs<TraitDataKey> e)
    {
        NotifyPlotsInvalidated(e.DataKey.PlotKey);
    }

    private void WhenSettingsChange(object sender, EventArgs e)
    {
        // Any settings change, such as a different repetitive id, alters colours and text across
        // the map, so a full redraw is requested.
        NotifyMapInvalidated(false);
    }
}
