/*
 * Computes per-plot yield from stored weight and moisture data and caches each result as a lazily
 * started async computation. The cache's factory closes over the provider, so a plot's first
 * GetYield runs the storage reads and the YieldCalculator formula. Later calls share that result
 * until Invalidate drops the plot or a new calculator clears the whole cache. GetDisplayYield
 * converts the raw result into the unit shown for the chosen unit system.
 */
using System.Globalization;

using DotNext.Threading;

using DorneBex.Core.Caching;
using DorneBex.Core.Units;

using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Map;

public class YieldProvider
{
    #region Constructor

    public YieldProvider(IMapStorage storage, Units units, YieldSettings settings)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _units = units;
        _settings = settings;
        // The factory reads _yieldCalculator, _storage and _settings when a plot is first
        // requested, not when the cache is built, so it uses whichever calculator is current then.
        _yieldCache = new ConcurrentLruCache<PlotKey, AsyncLazy<double?>>(key =>
                                                                              new AsyncLazy<double?>(async _ =>
                                                                              {
                                                                                  // Without a calculator every plot yields null.
                                                                                  if (_yieldCalculator is null)
                                                                                  {
                                                                                      return null;
                                                                                  }

                                                                                  // When the cast setting is null, RepetitiveId.None
                                                                                  // is used for both the weight and the moisture read.
                                                                                  var weight = await _storage.GetWeightData(key, (RepetitiveId?)_settings.RepetitiveId ?? RepetitiveId.None);
                                                                                  if (weight is null)
                                                                                  {
                                                                                      return null;
                                                                                  }

                                                                                  var moisture = await _storage.GetMoistureData(key, (RepetitiveId?)_settings.RepetitiveId ?? RepetitiveId.None);
                                                                                  // Missing moisture is handled two ways: if storage
                                                                                  // has no "Moisture" trait at all, the standard
                                                                                  // moisture is assumed; if the trait exists but this
                                                                                  // plot has no value, the plot yields null.
                                                                                  if (moisture is null)
                                                                                  {
                                                                                      var trait = await _storage.GetTrait("Moisture");
                                                                                      if (trait is null)
                                                                                      {
                                                                                          moisture = _settings.StandardMoisture;
                                                                                      }
                                                                                      else
                                                                                      {
                                                                                          return null;
                                                                                      }
                                                                                  }

                                                                                  // Weight is converted to metric first, so every
                                                                                  // formula below receives metric weight.
                                                                                  var youngWeight = GrainGageDataUnits.WeightDataSourceUnits.ConvertToMetric(weight.Value);

                                                                                  // Metric units take the metric formula regardless of
                                                                                  // IsForageYield; the forage choice applies only to
                                                                                  // the other unit system.
                                                                                  if (_units == Units.Metric)
                                                                                  {
                                                                                      return _yieldCalculator.CalculateMetricYield(moisture.Value, youngWeight);
                                                                                  }

                                                                                  return _settings.IsForageYield

                                                                                      ? _yieldCalculator.CalculateForageYield(moisture.Value, youngWeight)

                                                                                      : _yieldCalculator.CalculateStandardYield(moisture.Value, youngWeight);
                                                                              }, false), 1000);

        // Called last because it invalidates _yieldCache, which must already be assigned; the
        // Changed event it raises has no subscribers yet here.
        CreateYieldCalculator(settings);
    }

    #endregion Constructor

    #region Public member(s)

    public event EventHandler? Changed;

    public async Task<double?> GetDisplayYield(PlotKey plotKey)
    {
        var yield = await GetYield(plotKey);
        if (yield is null)
        {
            return null;
        }

        var convertedYield = Convert.ToDouble(yield, CultureInfo.CurrentCulture);

        // Metric results go from kilograms to metric tons per hectare, e.g. 5000 becomes 5;
        // English forage goes from pounds to tons per acre; English standard yield is returned
        // unchanged.
        if (_units == Units.Metric)
        {
            convertedYield = UnitConverter.ConvertValue(convertedYield, Unit.KilogramsPerHectare, Unit.MetricTonsPerHectare);
        }
        else if (_settings.IsForageYield)
        {
            convertedYield = UnitConverter.ConvertValue(convertedYield, Unit.PoundsPerAcre, Unit.TonsPerAcre);
        }

        return convertedYield;
    }

    /// <summary>
    /// The first caller starts the plot's computation, and later callers await the same shared
    /// task.
    /// </summary>
    public Task<double?> GetYield(PlotKey plotKey) => _yieldCache.Get(plotKey).WithCancellation(CancellationToken.None);

    /// <summary>
    /// Drops only this plot's entry, so its next GetYield rereads storage; other plots keep their
    /// values and Changed is not raised.
    /// </summary>
    public void Invalidate(PlotKey plotKey) => _yieldCache.Invalidate(plotKey);

    #endregion Public member(s)

    #region Protected member(s)

    protected virtual void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    #endregion Protected member(s)

    #region Private member(s)

    private readonly YieldSettings _settings;
    private readonly IMapStorage _storage;
    private readonly Units _units;
    private readonly ConcurrentLruCache<PlotKey, AsyncLazy<double?>> _yieldCache;
    /// <summary>
    /// Null when YieldCalculator rejects the settings.
    /// </summary>
    private YieldCalculator? _yieldCalculator;

    #endregion Private member(s)

    #region Method(s)

    /// <summary>
    /// An ArgumentException from the calculator's constructor leaves no calculator, so every yield
    /// becomes null instead of construction failing.
    /// </summary>
    private void CreateYieldCalculator(YieldSettings settings)
    {
        try
        {
            _yieldCalculator = new YieldCalculator(settings.StandardBulkDensity, settings.StandardMoisture, settings.PlotWidth, settings.PlotDepth);
        }
        catch (ArgumentException)
        {
            _yieldCalculator = null;
        }

        // Cached yields were computed with the previous calculator, so all are dropped and
        // listeners are told to refresh.
        _yieldCache.InvalidateAll();
        RaiseChanged();
    }

    #endregion Method(s)
}

/// <summary>
/// Holds the density, moisture and plot dimensions the yield formula needs, plus display limits and
/// unit choices; the Get methods convert stored values into display units through
/// DevicePropertyFormatter.
/// </summary>
public record YieldSettings(double StandardBulkDensity, double StandardMoisture, double PlotWidth, double PlotDepth)
{
    #region Field(s)

    public static readonly DevicePropertyUnits BulkDensityUnits = new(Unit.KilogramsPerHectoliter, Unit.KilogramsPerHectoliter, Unit.PoundsPerBushel);
    public static readonly DevicePropertyUnits EnglishYieldUnits = new(Unit.BushelsPerAcre);
    public static readonly DevicePropertyUnits ForageEnglishYieldUnits = new(Unit.TonsPerAcre);
    public static readonly DevicePropertyUnits MetricYieldUnits = new(Unit.MetricTonsPerHectare);
    public static readonly DevicePropertyUnits MoistureUnits = new(Unit.Percent);
    public static readonly DevicePropertyUnits PlotDimensionsUnits = new(Unit.Meter, Unit.Meter, Unit.Feet);

    #endregion Field(s)

    #region Property/Properties

    public double EnglishMaximumYield { get; init; }
    public double EnglishMinimumYield { get; init; }
    public bool IsForageYield { get; init; }
    public double MetricMaximumYield { get; init; }
    public double MetricMinimumYield { get; init; }
    public DateTime? RepetitiveId { get; init; }

    #endregion Property/Properties

    #region Method(s)

    /// <summary>
    /// The English unit system uses EnglishYieldUnits with the English maximum; any other unit
    /// system uses the metric pair.
    /// </summary>
    public double GetMaximumYield(Units units) => Convert.ToDouble(units == Units.English
                                                                       ? DevicePropertyFormatter.GetConvertedValueInDisplayUnits(EnglishYieldUnits, EnglishMaximumYield)
                                                                       : DevicePropertyFormatter.GetConvertedValueInDisplayUnits(MetricYieldUnits, MetricMaximumYield));

    public double GetMinimumYield(Units units) => Convert.ToDouble(units == Units.English
                                                                       ? DevicePropertyFormatter.GetConvertedValueInDisplayUnits(EnglishYieldUnits, EnglishMinimumYield)
                                                                       : DevicePropertyFormatter.GetConvertedValueInDisplayUnits(MetricYieldUnits, MetricMinimumYield));

    public double GetPlotDepth(Units units) => Convert.ToDouble(DevicePropertyFormatter.GetConvertedValueInDisplayUnits(PlotDimensionsUnits, PlotDepth));

    public double GetPlotWidth(Units units) => Convert.ToDouble(DevicePropertyFormatter.GetConvertedValueInDisplayUnits(PlotDimensionsUnits, PlotWidth));

    public double GetStandardBulkDensity(Units units) => Convert.ToDouble(DevicePropertyFormatter.GetConvertedValueInDisplayUnits(BulkDensityUnits, StandardBulkDensity));

    #endregion Method(s)
}
