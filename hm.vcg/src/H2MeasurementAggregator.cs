/*
 * Collects grain gauge readings per observer at three levels: sub-cycle, cycle and plot. Each
 * level is a dictionary from observer number to an H2DataStore, and each dictionary is also the
 * lock object for its own writes. Values come in through the Set and Add methods, which lock the
 * level's dictionary, create the observer's store on first use and append the value.
 * AggregateCycleData folds sub-cycle values of registered properties into one cycle value, and
 * AggregatePlotData folds cycle values into a plot value, so plot results depend on cycle
 * aggregation having run first. Reads go through GetData, which can fall back from cycle to
 * sub-cycle data, and wrap results in value objects that also carry captured dependency values.
 */
using DotNext.Threading;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// Serves both the sub-cycle aggregator interface and the plain grain measurement interface from
/// the same three level maps.
/// </summary>
public class H2MeasurementAggregator : ISubCycleGrainMeasurementAggregator, IGrainMeasurementAggregator
{
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Only properties registered here are folded by AggregateCycleData and AggregatePlotData, each
    /// with its own mode; this map is read and written without a lock.
    /// </summary>
    private readonly Dictionary<IDeviceProperty, AggregationMode> _aggregatedProperties = new();
    /// <summary>
    /// Cycle-level stores keyed by observer number; AddCycleData and CurrentCycle lock on this
    /// instance.
    /// </summary>
    private readonly Dictionary<int, H2DataStore> _cycleData = new();
    /// <summary>
    /// Plot-level stores keyed by observer number; AddPlotData and CurrentPlot lock on this
    /// instance.
    /// </summary>
    private readonly Dictionary<int, H2DataStore> _plotData = new();
    /// <summary>
    /// Sub-cycle stores keyed by observer number; AggregateCycleData copies this map under its lock
    /// before reading it.
    /// </summary>
    private readonly Dictionary<int, H2DataStore> _subCycleData = new();

    public H2MeasurementAggregator(IGrainMeasurer h2Gateway, ILoggerFactory loggerFactory)
    {
        GrainGage = h2Gateway;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        Logger = _loggerFactory.CreateLogger<H2MeasurementAggregator>();
    }

    /// <summary>
    /// Reports the highest CurrentCounter over all observers' cycle stores, so observers at cycles
    /// 3 and 5 give 5; with no stores it logs and returns 0.
    /// </summary>
    public int CurrentCycle
    {
        get
        {
            lock (_cycleData)
            {
                if (_cycleData.Count == 0)
                {
                    Logger.LogDebug("No cycle data exists for the current plot");
                    return 0;
                }

                return _cycleData.Max(p => p.Value.CurrentCounter);
            }
        }
    }

    /// <summary>
    /// Same rule as CurrentCycle applied to plot stores: maximum counter across observers, or 0
    /// when none exist yet.
    /// </summary>
    public int CurrentPlot
    {
        get
        {
            lock (_plotData)
            {
                if (_plotData.Count == 0)
                {
                    Logger.LogDebug("No plot data exists for the current plot");
                    return 0;
                }

                return _plotData.Max(p => p.Value.CurrentCounter);
            }
        }
    }

    public IGrainMeasurer GrainGage { get; }

    protected ILogger Logger { get; }

    /// <summary>
    /// Maximum sub-cycle counter across observers, 0 when empty; GetData uses it to decide whether
    /// cycle reads may fall back to sub-cycle data.
    /// </summary>
    public int CurrentSubCycle
    {
        get
        {
            lock (_subCycleData)
            {
                if (_subCycleData.Count == 0)
                {
                    return 0;
                }

                return _subCycleData.Max(p => p.Value.CurrentCounter);
            }
        }
    }

    /// <summary>
    /// The flushCount argument does not take part; the synchronous plot lookup result is wrapped in
    /// an already completed ValueTask.
    /// </summary>
    public ValueTask<GrainGagePlotValue?> GetAverageMoisture(int observer, int flushCount) => new(GetAverageMoisture(observer));

    public ValueTask<GrainGagePlotValue?> GetAverageTestWeight(int observer, int flushCount) => new(GetAverageTestWeight(observer));

    /// <summary>
    /// The as-cast gives null when the stored cycle value is a string, because GetCycleValue then
    /// builds a plain CycleValue rather than a GrainGageCycleValue.
    /// </summary>
    public ValueTask<GrainGageCycleValue?> GetMoistureData(int observer, int cycle)
    {
        return new(GetCycleValue(GrainGage.MoistureDataSource, observer, cycle) as GrainGageCycleValue);
    }

    public ValueTask<GrainGageCycleValue?> GetTestWeightData(int observer, int cycle)
    {
        return new(GetCycleValue(GrainGage.TestWeightDataSource, observer, cycle) as GrainGageCycleValue);
    }

    public ValueTask<GrainGageCycleValue?> GetWeightData(int observer, int cycle)
    {
        return new(GetCycleValue(GrainGage.WeightDataSource, observer, cycle) as GrainGageCycleValue);
    }

    /// <summary>
    /// Returns the observer's cycle store Count without taking the _cycleData lock, or 0 when the
    /// observer has no store.
    /// </summary>
    public int GetTotalCycleCount(int observer)
    {
        if (_cycleData.TryGetValue(observer, out var dataStore)) return dataStore.Count;

        return 0;
    }

    /// <summary>
    /// Reads the plot-level weight for the observer, which is only present after AggregatePlotData
    /// or AddPlotData has written it.
    /// </summary>
    public ValueTask<GrainGagePlotValue?> GetTotalWeight(int observer)
    {
        return new(GetPlotValue(GrainGage.WeightDataSource, observer) as GrainGagePlotValue);
    }

    /// <summary>
    /// Goes through GetData, so this can be true from sub-cycle data when the cycle store lacks the
    /// value and at most one sub-cycle exists.
    /// </summary>
    public bool HasMoisture(int observer, int cycleNumber)
    {
        return GetData(GrainGage.MoistureDataSource, observer, _cycleData, cycleNumber) is not null;
    }

    public bool HasTestWeight(int observer, int cycleNumber)
    {
        return GetData(GrainGage.TestWeightDataSource, observer, _cycleData, cycleNumber) is not null;
    }

    public bool HasWeight(int observer, int cycleNumber)
    {
        return GetData(GrainGage.WeightDataSource, observer, _cycleData, cycleNumber) is not null;
    }

    /// <summary>
    /// Clears the observer at all three levels; each level takes its own lock in turn, so a
    /// concurrent reader can see some levels already cleared and others not.
    /// </summary>
    public void Reset(int observer)
    {
        Reset(observer, _subCycleData);
        Reset(observer, _cycleData);
        Reset(observer, _plotData);
    }

    public double MinimumWeightThreshold => GrainGage.MinimumWeightThreshold;

    /// <summary>
    /// Stores the reading at cycle level with the flush and weight flags left null.
    /// </summary>
    public void SetMoistureData(double moisture, int observer, int cycle, IReadOnlyDictionary<DevicePropertyIdentifier, object?> dependencies)
    {
        AddCycleData(GrainGage.MoistureDataSource, cycle, observer, moisture);
    }

    public void SetTestWeightData(double testWeight, int observer, int cycle, IReadOnlyDictionary<DevicePropertyIdentifier, object?> dependencies)
    {
        AddCycleData(GrainGage.TestWeightDataSource, cycle, observer, testWeight);
    }

    public void SetWeightData(double weight, int observer, int cycle, IReadOnlyDictionary<DevicePropertyIdentifier, object?> dependencies)
    {
        AddCycleData(GrainGage.WeightDataSource!, cycle, observer, weight);
    }

    /// <summary>
    /// Only the sub-cycle number selects the entry; the cycle argument does not take part in the
    /// lookup.
    /// </summary>
    public ValueTask<GrainGageCycleValue?> GetSubCycleWeightData(int observer, int cycle, int subCycleNumber) 
        => new(GetSubCycleValue(GrainGage.WeightDataSource, observer, subCycleNumber));
    public ValueTask<GrainGageCycleValue?> GetSubCycleMoistureData(int observer, int cycle, int subCycleNumber)
        => new(GetSubCycleValue(GrainGage.MoistureDataSource, observer, subCycleNumber));


    public ValueTask<GrainGageCycleValue?> GetSubCycleTestWeightData(int observer, int cycle, int subCycleNumber)
        => new(GetSubCycleValue(GrainGage.TestWeightDataSource, observer, subCycleNumber));

    /// <summary>
    /// Picks the level map from type and passes counter through unchanged, so a null counter leaves
    /// the choice of entry to the store's GetData.
    /// </summary>
    public object? GetValue(IDeviceProperty property, int observer, GrainGageDataType type, int? counter)
    {
        Dictionary<int, H2DataStore> dataMap = type switch
        {
            GrainGageDataType.Plot => _plotData,
            GrainGageDataType.Cycle => _cycleData,
            GrainGageDataType.SubCycle => _subCycleData,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };

        return GetData(property, observer, dataMap, counter);
    }


    /// <summary>
    /// Folds values by mode. With none it gives an empty string for First and 0.0 otherwise. The
    /// first element decides between the string and numeric paths, so a mixed collection follows
    /// its first item. For numbers zeros are dropped: [0, 2, 4] gives 3 for Average, 6 for Sum and
    /// 2 for First.
    /// </summary>
    private static object ComputeAggregatedValue(IReadOnlyCollection<object> values, AggregationMode mode)
    {
        if (values.Count == 0) return mode == AggregationMode.First ? string.Empty : 0d;

        var firstValue = values.First();
        if (firstValue is string)
        {
            switch (mode)
            {
                case AggregationMode.First:
                    // Picks the first value whose text is non-empty, so ["", "A", "B"] gives "A";
                    // if every text is empty the result is an empty string.
                    var strResult = values.Select(v => v.ToString())
                        .FirstOrDefault(s => !string.IsNullOrEmpty(s))
                        ?? string.Empty;
                    return strResult;
                case AggregationMode.Average:
                case AggregationMode.Sum:
                    throw new InvalidOperationException("Aggregation mode is not supported for string data.");
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        var empirical = values.Select(Convert.ToDouble)
            .Where(d => d != 0)
            .ToArray();
        // When every value is zero the result is an integer 0, not a double.
        if (!empirical.Any()) return 0;

        var decimalResult = mode switch
        {
            AggregationMode.Average => empirical.Average(),
            AggregationMode.Sum => empirical.Sum(),
            AggregationMode.First => empirical.First(),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        };
        return decimalResult;
    }

    /// <summary>
    /// Only an existing store is reset; the store stays in the map, so later adds reuse it rather
    /// than creating a new one.
    /// </summary>
    private static void Reset(int observer, Dictionary<int, H2DataStore> dataMap)
    {
        lock (dataMap)
        {
            if (dataMap.ContainsKey(observer)) dataMap[observer].Reset();
        }
    }

    /// <summary>
    /// Registering a property again replaces its earlier mode.
    /// </summary>
    public void AddAggregatedProperty(IDeviceProperty property, AggregationMode mode)
    {
        _aggregatedProperties[property] = mode;
    }

    /// <summary>
    /// For each registered property and each observer, reads sub-cycles 1 through Count and writes
    /// one cycle entry numbered cycle. The sub-cycle map is copied under its lock so adds can
    /// continue meanwhile, but the stores themselves are read without a lock.
    /// </summary>
    public void AggregateCycleData(int cycle)
    {
        foreach (var property in _aggregatedProperties.Keys)
        {
            var aggregationMode = _aggregatedProperties[property];
            KeyValuePair<int, H2DataStore>[] subCycleStores;
            lock (_subCycleData) subCycleStores = _subCycleData.ToArray();
            foreach (var (observer, subCycleData) in subCycleStores)
            {

                // Counters are assumed to run 1 to Count; a sub-cycle with no weight flag counts
                // as satisfied. Null values are dropped first so the Cast to a non-nullable tuple
                // holds.
                var values = Enumerable.Range(1, subCycleData.Count)
                    .Select(i => (Value: subCycleData.GetData(property, i), WeightSatisfied: subCycleData.MinimumWeightSatisfied(i) ?? true))
                    .Where(v => v.Value is not null)
                    .Cast<(object Value, bool WeightSatisfied)>()
                    .ToArray();

                // Get all non-null values and values flagged as weight satisfied
                var allValues = values
                    .Select(v => v.Value)
                    .ToArray();

                var weightSatisfiedValues = values
                    .Where(v => v.WeightSatisfied)
                    .Select(v => v.Value)
                    .ToArray();

                // With values 10, 20 and 30 where only the first and third meet the weight,
                // Average gives 20 from 10 and 30 and is flagged as meeting the weight; if none
                // meet it, all three are averaged and flagged as not meeting it.
                if (weightSatisfiedValues.Any())
                {
                    // Use the primary values that satisfy the minimum weight
                    var aggregatedValue = ComputeAggregatedValue(weightSatisfiedValues, aggregationMode);
                    Logger.LogDebug("Observer {0} cycle {1} aggregated value {2}: {3}", observer, cycle, property.Name, aggregatedValue);
                    AddCycleData(property, cycle, observer, aggregatedValue, meetsWeightRequirement: true);
                }
                else if (allValues.Any())
                {
                    // Backup: use all non-null values when none meet the weight threshold
                    var aggregatedValue = ComputeAggregatedValue(allValues, aggregationMode);
                    Logger.LogDebug("For backup; Observer {0} cycle {1} aggregated value {2}: {3}", observer, cycle, property.Name, aggregatedValue);
                    AddCycleData(property, cycle, observer, aggregatedValue, meetsWeightRequirement: false);
                }
            }
        }
    }

    /// <summary>
    /// Folds each observer's cycle entries for registered properties into one plot entry; unlike
    /// cycle aggregation there is no fallback, so an observer whose values all miss the weight gets
    /// no new plot value.
    /// </summary>
    public void AggregatePlotData(int plot)
    {
        foreach (var property in _aggregatedProperties.Keys)
        {
            var aggregationMode = _aggregatedProperties[property];
            KeyValuePair<int, H2DataStore>[] cycleStores;
            lock (_cycleData) cycleStores = _cycleData.ToArray();
            foreach (var (observer, cycleData) in cycleStores)
            {

                // As in cycle aggregation, counters 1 to Count are read and a missing weight flag
                // counts as satisfied.
                var values = Enumerable.Range(1, cycleData.Count)
                    .Select(i => (Value: cycleData.GetData(property, i), WeightSatisfied: cycleData.MinimumWeightSatisfied(i) ?? true))
                    .Where(v => v.Value is not null)
                    .Cast<(object Value, bool WeightSatisfied)>()
                    .ToArray();

                var weightSatisfiedValues = values
                    .Where(v => v.WeightSatisfied)
                    .Select(v => v.Value)
                    .ToArray();

                if (weightSatisfiedValues.Any())
                {
                    var aggregatedValue = ComputeAggregatedValue(weightSatisfiedValues, aggregationMode);
                    Logger.LogDebug("Observer {0} plot {1} aggregated value {2}: {3}", observer, plot, property.Name, aggregatedValue);
                    // Plot entries get no flush or weight flag.
                    AddPlotData(property, plot, observer, aggregatedValue);
                }
            }
        }
    }

    /// <summary>
    /// Returns null when no plot value exists or when the stored value is a string.
    /// </summary>
    public GrainGagePlotValue? GetAverageMoisture(int observer)
    {
        return GetPlotValue(GrainGage.MoistureDataSource, observer) as GrainGagePlotValue;
    }

    public GrainGagePlotValue? GetAverageTestWeight(int observer)
    {
        return GetPlotValue(GrainGage.TestWeightDataSource, observer) as GrainGagePlotValue;
    }

    /// <summary>
    /// Builds a cycle result with dependency values taken from the cycle maps. A string result
    /// becomes a CycleValue with no units; anything else becomes a numeric GrainGageCycleValue that
    /// carries the cycle's weight flag.
    /// </summary>
    public CycleValue? GetCycleValue(IDeviceProperty property, int observer, int cycleNumber)
    {
        var resultValue = GetData(property, observer, _cycleData, cycleNumber);
        if (resultValue is null)
        {
            Logger.LogWarning("No cycle {0} observer {1} data found for {2}", cycleNumber, observer, property);
            return null;
        }

        var dependencyMap = ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();

        Logger.LogDebug("Retrieving Dependency Values for '{0} Obs {1} Cycle {2}'.", property, observer, cycleNumber);
        // Dependencies are read with no counter, so each holds whatever the store returns for a
        // null counter, not necessarily this cycle's entry.
        RetrieveDependencyValues(property, observer, dependencyMap, _cycleData);

        CycleValue result;

        if (resultValue is string)
            result = new CycleValue(resultValue, DevicePropertyUnits.None, dependencyMap.ToImmutable());
        else
        {
            // Capture weight satisfaction for this cycle
            bool? weightSatisfied = _cycleData.TryGetValue(observer, out var dataStore)
                ? dataStore.MinimumWeightSatisfied(cycleNumber)
                : null;

            // Enrich the "MinWeightNotSatisfied" dependency with the cycle-level weight satisfied value
            if (dependencyMap.TryGetValue((DevicePropertyIdentifier)"MinWeightNotSatisfied", out var minWeightNotSatisfied))
            {
                // The stored flag is inverted into this dependency: satisfied true gives false,
                // and no store gives null. It is changed only if the dependency was already
                // captured, and the with-expression builds a new capture instead of changing the
                // old one.
                dependencyMap[(DevicePropertyIdentifier)"MinWeightNotSatisfied"] = minWeightNotSatisfied with { Value = weightSatisfied.HasValue ? !weightSatisfied.Value : null };
            }

            // Convert.ChangeType throws when the stored object cannot become a double.
            result = new GrainGageCycleValue((double)Convert.ChangeType(resultValue, typeof(double)), property.DevicePropertyUnits, dependencyMap.ToImmutable())
            {
                MinimumWeightSatisfied = weightSatisfied
            };
        }

        return result;
    }

    /// <summary>
    /// Plot data is read with a null counter, leaving the choice of entry to the store; string
    /// values become a PlotValue with no units.
    /// </summary>
    public PlotValue? GetPlotValue(IDeviceProperty property, int observer)
    {
        var resultValue = GetData(property, observer, _plotData, null);
        if (resultValue is null)
        {
            Logger.LogInformation("No plot data found for {0} observer {1}", property, observer);
            return null;
        }

        var dependencyMap = ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();

        RetrieveDependencyValues(property, observer, dependencyMap, _plotData);

        var result = resultValue is string
            ? new PlotValue(resultValue, DevicePropertyUnits.None, dependencyMap.ToImmutable())
            : new GrainGagePlotValue((double)Convert.ChangeType(resultValue, typeof(double)),
                property.DevicePropertyUnits,
                dependencyMap.ToImmutable());

        return result;
    }

    /// <summary>
    /// Always builds a numeric result and never takes a string path, then marks the same weight and
    /// MinWeightNotSatisfied enrichment as cycle reads, but from the sub-cycle store.
    /// </summary>
    public GrainGageCycleValue? GetSubCycleValue(IDeviceProperty property, int observer, int subCycleNumber)
    {
        var resultValue = GetData(property, observer, _subCycleData, subCycleNumber);
        if (resultValue is null)
        {
            Logger.LogWarning("No sub cycle {0} observer {1} data found for {2}", subCycleNumber, observer, property);
            return null;
        }

        var dependencyMap = ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();

        RetrieveDependencyValues(property, observer, dependencyMap, _subCycleData);

        // Capture weight satisfaction for this sub-cycle
        bool? weightSatisfied = _subCycleData.TryGetValue(observer, out var subCycleData)
            ? subCycleData.MinimumWeightSatisfied(subCycleNumber)
            : null;

        // Enrich the "MinWeightNotSatisfied" dependency with the sub-cycle-level weight satisfied value
        if (dependencyMap.TryGetValue((DevicePropertyIdentifier)"MinWeightNotSatisfied", out var minWeightNotSatisfied))
        {
            dependencyMap[(DevicePropertyIdentifier)"MinWeightNotSatisfied"] = minWeightNotSatisfied with { Value = weightSatisfied.HasValue ? !weightSatisfied.Value : null };
        }

        return new GrainGageCycleValue((double)Convert.ChangeType(resultValue, typeof(double)),
            property.DevicePropertyUnits,
            dependencyMap.ToImmutable())
        {
            MinimumWeightSatisfied = weightSatisfied
        };
    }

    /// <summary>
    /// Null means the observer has no cycle store; otherwise the store decides whether that counter
    /// held flush data.
    /// </summary>
    public bool? IsFlushCycle(int observer, int counter)
    {
        if (!_cycleData.TryGetValue(observer, out var dataStore)) return null;

        return dataStore.IsFlushData(counter);
    }

    /// <summary>
    /// Same as IsFlushCycle but asks the observer's sub-cycle store.
    /// </summary>
    public bool? IsFlushSubCycle(int observer, int counter)
    {
        if (!_subCycleData.TryGetValue(observer, out var dataStore)) return null;

        return dataStore.IsFlushData(counter);
    }

    /// <summary>
    /// Removing a property stops future aggregation of it but leaves values already aggregated in
    /// the stores.
    /// </summary>
    public void RemoveAggregatedProperty(IDeviceProperty property)
    {
        _aggregatedProperties.Remove(property);
    }

    /// <summary>
    /// Clears one level for the observer; an unknown type throws after the debug log has been
    /// written.
    /// </summary>
    public void Reset(int observer, GrainGageDataType type)
    {
        Logger.LogDebug("Resetting data aggregator for {0} data on observer {1}", type, observer);
        switch (type)
        {
            case GrainGageDataType.Plot:
                Reset(observer, _plotData);
                break;
            case GrainGageDataType.Cycle:
                Reset(observer, _cycleData);
                break;
            case GrainGageDataType.SubCycle:
                Reset(observer, _subCycleData);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
    }

    /// <summary>
    /// Null when the observer has no cycle store; otherwise the store's flag for that counter,
    /// which may itself be null.
    /// </summary>
    public bool? WasCycleMinimumWeightMet(int observer, int counter)
    {
        if (!_cycleData.TryGetValue(observer, out var dataStore)) return null;

        return dataStore.MinimumWeightSatisfied(counter);
    }

    /// <summary>
    /// AddData writes into _cycleData, so the lock must be on that same dictionary for the lazy
    /// store creation to be guarded.
    /// </summary>
    protected internal void AddCycleData(IDeviceProperty datasource, int cycleNumber, int observer, object value, bool? isFlush = null, bool? meetsWeightRequirement = null)
    {
        lock (_cycleData)
        {
            AddData(GrainGageDataType.Cycle, datasource, cycleNumber, observer, value, isFlush, meetsWeightRequirement);
        }
    }

    /// <summary>
    /// Holds the plot map lock while AddData may insert a new observer store.
    /// </summary>
    protected internal void AddPlotData(IDeviceProperty datasource, int plotNumber, int observer, object value)
    {
        lock (_plotData)
        {
            AddData(GrainGageDataType.Plot, datasource, plotNumber, observer, value);
        }
    }

    /// <summary>
    /// Locks the sub-cycle map that AggregateCycleData snapshots under the same lock.
    /// </summary>
    protected internal void AddSubCycleData(IDeviceProperty datasource, int subCycleNumber, int observer, object value, bool? isFlush = null, bool? meetsWeightRequirement = null)
    {
        lock (_subCycleData)
        {
            AddData(GrainGageDataType.SubCycle, datasource, subCycleNumber, observer, value, isFlush, meetsWeightRequirement);
        }
    }
    /// <summary>
    /// Looks up the observer's store in the given map without a lock and asks it for the counter.
    /// If a cycle store has no value and CurrentSubCycle is at most 1, it reads the sub-cycle store
    /// instead with no counter, so a cycle query with one sub-cycle recorded and no aggregation yet
    /// returns that sub-cycle's value.
    /// </summary>
    internal object? GetData(IDeviceProperty property, int observer, Dictionary<int, H2DataStore> dataMap, int? counter = null)
    {
        if (dataMap.Count == 0)
        {
            Logger.LogDebug("No {0} data found in the data map", property.Name);
            return null;
        }

        H2DataStore? dataStore;

        if (!dataMap.TryGetValue(observer, out dataStore))
        {
            Logger.LogDebug("No {0} data found in the data map for observer {1}", property.Name, observer);
            return null;
        }

        var result = dataStore.GetData(property, counter);

        // The check uses the store's own DataType, so the fallback applies to any cycle-level
        // store regardless of which map the caller passed; CurrentSubCycle takes the sub-cycle
        // lock.
        if (result is null && dataStore.DataType == GrainGageDataType.Cycle && CurrentSubCycle <= 1)
        {
            result = GetData(property, observer, _subCycleData);
            if (result is not null)
            {
                Logger.LogDebug("Using sub-cycle data for {0} because there is only 1 sub-cycle", property.Name);
            }
        }

        return result;
    }

    /// <summary>
    /// Callers hold the lock of the map being written. A counter of 0 is dropped silently, so
    /// counters start at 1, matching the 1-based ranges used in aggregation.
    /// </summary>
    private void AddData(GrainGageDataType type, IDeviceProperty datasource, int counter, int observer, object value, bool? isFlush = null, bool? meetsWeightRequirement = null)
    {
        if (counter == 0) return;

        // Sub-cycle writes also push the value into a concrete DeviceProperty, so the property
        // shows the latest sub-cycle reading; cycle and plot writes leave it unchanged.
        if (datasource is DeviceProperty dataProp && type == GrainGageDataType.SubCycle)
        {
            dataProp.SetValue(value);
        }

        var dataMap = type switch
        {
            GrainGageDataType.Plot => _plotData,
            GrainGageDataType.Cycle => _cycleData,
            GrainGageDataType.SubCycle => _subCycleData,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };

        // The first write for an observer at a level creates its store, which is why every read
        // path must handle a missing observer.
        if (!dataMap.ContainsKey(observer))
        {
            Logger.LogDebug("Creating {0} data store for observer {1}", type, observer);
            dataMap.Add(observer, new H2DataStore(observer, type, _loggerFactory));
        }

        var dataStore = dataMap[observer];

        dataStore.AddData(datasource, counter, value, isFlush, meetsWeightRequirement);
    }

    /// <summary>
    /// For each dependency, reads the value from the given map with no counter and records it under
    /// the dependency's identifier; missing values are skipped and equal identifiers overwrite
    /// earlier ones.
    /// </summary>
    private void RetrieveDependencyValues(IDeviceProperty property, int observer, ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Builder dependencyMap, Dictionary<int, H2DataStore> dataStores)
    {
        foreach (var dProperty in property.Dependencies)
        {
            var dValue = GetData(dProperty, observer, dataStores);
            if (dValue is null) continue;
            dependencyMap[dProperty.GetId()] = new DevicePropertyValueCapture(dProperty, dValue);
        }
    }
}
