/*
 * Keeps per-observer, per-cycle weight, moisture and test-weight readings in three separate nested
 * stores, each mapping observer to cycle number to a cycle value. The Set methods turn raw
 * dependency objects into captures using the dependency property maps given at construction and
 * overwrite any earlier value for the same cycle. The Get methods return single cycles, a weight
 * total, or averages of moisture, test weight or a test-weight dependency. When
 * MinimumWeightThreshold is positive, moisture and test-weight cycles count in averages only if
 * the weight for the same observer and cycle exists and reaches the threshold. Reset clears one
 * observer from all three stores.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

public class GrainMeasurementAggregator : IGrainMeasurementAggregator
{
    /// <summary>
    /// A threshold of zero turns off the minimum-weight filter, because MinimumWeightSatisfied
    /// treats any threshold at or below zero as met.
    /// </summary>
    public GrainMeasurementAggregator(
        DevicePropertyUnits weightUnits, Dictionary<DevicePropertyIdentifier, IDeviceProperty>
            weightDependencies,
        DevicePropertyUnits moistureUnits,
        Dictionary<DevicePropertyIdentifier, IDeviceProperty>
            moistureDependencies,
        DevicePropertyUnits testWeightUnits,
        Dictionary<DevicePropertyIdentifier, IDeviceProperty>
            testWeightDependencies
    ) : this(weightUnits, weightDependencies, moistureUnits, moistureDependencies, testWeightUnits,
        testWeightDependencies, 0)
    {
    }

    public GrainMeasurementAggregator(
        DevicePropertyUnits weightUnits, Dictionary<DevicePropertyIdentifier, IDeviceProperty>
            weightDependencies,
        DevicePropertyUnits moistureUnits,
        Dictionary<DevicePropertyIdentifier, IDeviceProperty>
            moistureDependencies,
        DevicePropertyUnits testWeightUnits,
        Dictionary<DevicePropertyIdentifier, IDeviceProperty>
            testWeightDependencies,
        double minimumWeightThreshold)
    {
        // The caller's dictionaries are kept by reference, so later changes to them change which
        // dependencies can be captured.
        WeightUnits = weightUnits;
        WeightDependencyUnits = weightDependencies;
        MoistureUnits = moistureUnits;
        MoistureDependencyUnits = moistureDependencies;
        TestWeightUnits = testWeightUnits;
        TestWeightDependencyUnits = testWeightDependencies;
        MinimumWeightThreshold = minimumWeightThreshold;
    }

    /// <summary>
    /// Each map lets AddDataToStore find the property for a dependency identifier. A dependency
    /// value whose identifier is not in the matching map throws KeyNotFoundException.
    /// </summary>
    protected readonly IReadOnlyDictionary<DevicePropertyIdentifier, IDeviceProperty> MoistureDependencyUnits;
    protected readonly DevicePropertyUnits MoistureUnits;
    protected readonly IReadOnlyDictionary<DevicePropertyIdentifier, IDeviceProperty> TestWeightDependencyUnits;
    protected readonly DevicePropertyUnits TestWeightUnits;
    protected readonly IReadOnlyDictionary<DevicePropertyIdentifier, IDeviceProperty> WeightDependencyUnits;
    protected readonly DevicePropertyUnits WeightUnits;

    /// <summary>
    /// Outer key is the observer and inner key is the cycle number, as written by AddDataToStore.
    /// </summary>
    private readonly ConcurrentDictionary<int, ConcurrentDictionary<int, GrainGageCycleValue>> _moistureData = new();

    private readonly ConcurrentDictionary<int, ConcurrentDictionary<int, GrainGageCycleValue>> _testWeightData =
        new();

    private readonly ConcurrentDictionary<int, ConcurrentDictionary<int, GrainGageCycleValue>> _weightData = new();


    public double MinimumWeightThreshold { get; }

    /// <summary>
    /// Returns null when the observer has no moisture data or nothing qualifies for averaging. The
    /// result has no dependency captures and completes synchronously.
    /// </summary>
    public ValueTask<GrainGagePlotValue?> GetAverageMoisture(int observer, int flushCount)
    {
        double? average = GetDataAverage(observer, flushCount, _moistureData);

        return (average) switch
        {
            not null => new ValueTask<GrainGagePlotValue?>(new GrainGagePlotValue(average.Value, MoistureUnits,
                ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty)),
            null => new ValueTask<GrainGagePlotValue?>(default(GrainGagePlotValue?))
        };
    }

    public ValueTask<GrainGagePlotValue?> GetAverageTestWeight(int observer, int flushCount)
    {
        double? average = GetDataAverage(observer, flushCount, _testWeightData);

        return (average) switch
        {
            not null => new ValueTask<GrainGagePlotValue?>(new GrainGagePlotValue(average.Value, TestWeightUnits,
                ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty)),
            null => new ValueTask<GrainGagePlotValue?>(default(GrainGagePlotValue?))
        };
    }

    public ValueTask<GrainGageCycleValue?> GetMoistureData(int observer, int cycle) =>
        new(GetDataFromStore(observer, cycle, _moistureData));

    public ValueTask<GrainGageCycleValue?> GetTestWeightData(int observer, int cycle) =>
        new(GetDataFromStore(observer, cycle, _testWeightData));

    /// <summary>
    /// Sums every weight cycle of the observer, ignoring flush count and threshold. The result is
    /// null, not zero, when the observer has no weight cycles.
    /// </summary>
    public ValueTask<GrainGagePlotValue?> GetTotalWeight(int observer)
    {
        double? sum = GetDataTotal(observer, _weightData);

        return sum switch
        {
            not null => new ValueTask<GrainGagePlotValue?>(new GrainGagePlotValue(sum.Value, WeightUnits,
                ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty)),
            null => new ValueTask<GrainGagePlotValue?>(default(GrainGagePlotValue?))
        };
    }

    /// <summary>
    /// Counts weight cycles only, so an observer with only moisture or test-weight data reports 0.
    /// </summary>
    public int GetTotalCycleCount(int observer)
    {
        if (_weightData.TryGetValue(observer, out ConcurrentDictionary<int, GrainGageCycleValue>? observerData))
        {
            return observerData.Values.Count;
        }
        return 0;
    }

    public ValueTask<GrainGageCycleValue?> GetWeightData(int observer, int cycle) =>
        new(GetDataFromStore(observer, cycle, _weightData));

    /// <summary>
    /// Afterwards the observer has no data in any store, so GetLastCycleNumber returns 0 for it.
    /// </summary>
    public void Reset(int observer)
    {
        _moistureData.TryRemove(observer, out _);
        _weightData.TryRemove(observer, out _);
        _testWeightData.TryRemove(observer, out _);
    }

    public void SetMoistureData(double moisture, int observer, int cycle,
                                IReadOnlyDictionary<DevicePropertyIdentifier, object> dependencies) =>
        AddDataToStore(moisture, observer, cycle, dependencies, MoistureUnits, MoistureDependencyUnits,
            _moistureData);

    public void SetTestWeightData(double testWeight, int observer, int cycle,
                                  IReadOnlyDictionary<DevicePropertyIdentifier, object> dependencies) =>
        AddDataToStore(testWeight, observer, cycle, dependencies, TestWeightUnits, TestWeightDependencyUnits,
            _testWeightData);

    public void SetWeightData(double weight, int observer, int cycle,
                              IReadOnlyDictionary<DevicePropertyIdentifier, object> dependencies) =>
        AddDataToStore(weight, observer, cycle, dependencies, WeightUnits, WeightDependencyUnits, _weightData);

    public bool HasMoisture(int observer, int cycleNumber) =>
        HasDataForObserver(observer, cycleNumber, _moistureData);

    public bool HasTestWeight(int observer, int cycleNumber) =>
        HasDataForObserver(observer, cycleNumber, _testWeightData);

    public bool HasWeight(int observer, int cycleNumber) =>
        HasDataForObserver(observer, cycleNumber, _weightData);

    /// <summary>
    /// A cycleNumber of 0 means any cycle. For an observer holding cycles 1 and 3, cycle 0 gives
    /// true, 3 gives true and 2 gives false.
    /// </summary>
    protected static bool HasDataForObserver(int observer, int cycleNumber,
                                             ConcurrentDictionary<int, ConcurrentDictionary<int, GrainGageCycleValue>>
                                                 data)
    {
        if (data.IsEmpty)
        {
            return false;
        }
        if (!data.TryGetValue(observer, out ConcurrentDictionary<int, GrainGageCycleValue>? cycles))
        {
            return false;
        }
        if (cycles.IsEmpty)
        {
            return false;
        }
        return cycleNumber == 0 || data[observer].ContainsKey(cycleNumber);
    }


    private static void AddDataToStore(double data, int observer, int cycle,
                                       IReadOnlyDictionary<DevicePropertyIdentifier, object> dependencyValues,
                                       DevicePropertyUnits units,
                                       IReadOnlyDictionary<DevicePropertyIdentifier, IDeviceProperty> dependencies,
                                       ConcurrentDictionary<int, ConcurrentDictionary<int, GrainGageCycleValue>> store)
    {
        // The first value stored for an observer creates that observer's cycle map.
        ConcurrentDictionary<int, GrainGageCycleValue> observerData =
            store.GetOrAdd(observer, new ConcurrentDictionary<int, GrainGageCycleValue>());
        // Each raw dependency value is paired with the property that has the same identifier in
        // the store's dependency map.
        ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture> captures =
            dependencyValues.ToImmutableDictionary(pair => pair.Key,
                pair => new DevicePropertyValueCapture(dependencies[pair.Key], pair.Value));

        // Assigning through the indexer replaces an existing value for the same cycle, so the last
        // write wins.
        observerData[cycle] = new GrainGageCycleValue(data, units, captures);
    }

    private static double? GetDataTotal(int observer,
                                        ConcurrentDictionary<int, ConcurrentDictionary<int, GrainGageCycleValue>>
                                            data)
    {
        // Staying null when the cycle map is empty lets callers tell no data apart from a zero
        // total.
        double? total = null;
        if (!data.TryGetValue(observer,
                out ConcurrentDictionary<int, GrainGageCycleValue>? guideObserver1))
        {
            return null;
        }

        foreach (GrainGageCycleValue headerMoistInfo in guideObserver1.Values)
        {
            if (total is null)
            {
                total = headerMoistInfo.GrainGageValue;
            }
            else
            {
                total += headerMoistInfo.GrainGageValue;
            }
        }

        return total;
    }

    /// <summary>
    /// Averages the named dependency across the test-weight cycles and reports the result in the
    /// property's own units.
    /// </summary>
    public GrainGagePlotValue? GetAverageDependencyValue(int observer, int flushCount, IDeviceProperty property)
    {
        // Reads dependency values from the test-weight cycles, so a dependency recorded only with
        // weight or moisture is not averaged here.
        if (GetDataAverage(observer, flushCount, _testWeightData, property.Name) is { } average)
        {
            return new GrainGagePlotValue(average, property.DevicePropertyUnits,
                ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Empty);
        }
        return null;
    }

    public int GetLastCycleNumber(int observer)
    {
        // Takes the highest cycle number found in any of the three stores. An observer with no
        // data gives 0.
        int iterations = Math.Max(Math.Max(GetMaxCycle(observer, _weightData), GetMaxCycle(observer, _moistureData)),
            GetMaxCycle(observer, _testWeightData));

        return iterations;
    }

    protected double? GetDataAverage(int observer,
                                     int flushCount,
                                     ConcurrentDictionary<int, ConcurrentDictionary<int, GrainGageCycleValue>> data,
                                     string? dependencyPropertyName = null)
    {
        if (!data.TryGetValue(observer,
                out ConcurrentDictionary<int, GrainGageCycleValue>? observerData))
        {
            return null;
        }
        double? total = null;

        int numberOfIterations;

        // With no threshold, the last flushCount cycles are left out. For example, 5 cycles and a
        // flushCount of 2 average cycles 1 to 3. With a positive threshold, flushCount is ignored
        // and every cycle is considered.
        if (MinimumWeightThreshold <= 0)
        {
            numberOfIterations = observerData.Values.Count - flushCount;
        }
        else
        {
            numberOfIterations = observerData.Values.Count;
        }

        // Raising zero to one keeps the divisor from being zero. If flushCount exceeds the cycle
        // count, the count is negative, the loop does not run, and null is returned.
        if (numberOfIterations == 0)
        {
            numberOfIterations = 1;
        }

        // The divisor starts at the number of cycle slots and drops only for cycles that fail the
        // weight check. A cycle number absent from the map is skipped but still counted in the
        // divisor.
        int counter = numberOfIterations;

        // Only keys 1 through numberOfIterations are read, so cycle numbers are treated as
        // starting at 1.
        for (var index = 1; index <= numberOfIterations; index++)
        {
            if (!observerData.TryGetValue(index, out var cycleValue))
            {
                continue;
            }

            // For example, with a threshold of 50 and weights 60, 40, 70 and 55 for cycles 1 to 4,
            // cycle 2 is left out and the others are divided by 3.
            if(!MinimumWeightSatisfied(observer, index))
            {
                counter--;
                continue;
            }

            if (dependencyPropertyName is not null)
            {
                // Only the first dependency whose name matches is added for each cycle. A cycle
                // without it adds nothing, but it still counts in the divisor.
                foreach (var (key, value) in cycleValue.DependencyValues)
                {
                    if (key.Name != dependencyPropertyName)
                    {
                        continue;
                    }

                    if (total is null)
                    {
                        total = Convert.ToDouble(value.Value);
                    }
                    else
                    {
                        total += Convert.ToDouble(value.Value);
                    }

                    break;
                }
            }
            else
            {
                if (total is null)
                {
                    total = cycleValue.GrainGageValue;
                }
                else
                {
                    total += cycleValue.GrainGageValue;
                }
            }
        }

        // If every considered cycle failed the weight check, total is null and the nullable
        // division gives null rather than dividing by zero.
        return total / counter;
    }

    private GrainGageCycleValue? GetDataFromStore(int observer, int cycle,
                                                  ConcurrentDictionary<int,
                                                          ConcurrentDictionary<int, GrainGageCycleValue>>
                                                      store)
    {
        if (!store.TryGetValue(observer, out ConcurrentDictionary<int, GrainGageCycleValue>? observerData))
        {
            return null;
        }

        if (!observerData.TryGetValue(cycle, out GrainGageCycleValue? cycleValue))
        {
            return null;
        }
        
        // The returned value gets its MinimumWeightSatisfied flag set each time it is fetched.
        // Weight cycles compare their own value with the threshold, while other stores check the
        // weight stored for the same observer and cycle.
        if (store != _weightData)
        {
            cycleValue.MinimumWeightSatisfied = MinimumWeightSatisfied(observer, cycle);
        }
        else
        {
            cycleValue.MinimumWeightSatisfied = cycleValue.GrainGageValue >= MinimumWeightThreshold;
        }

        return cycleValue;
    }

    /// <summary>
    /// Adding 0 to the sequence keeps Max from throwing when the observer is absent or has no
    /// cycles.
    /// </summary>
    private static int GetMaxCycle(int observer,
                                   ConcurrentDictionary<int, ConcurrentDictionary<int, GrainGageCycleValue>>
                                       cycleData) => cycleData.Where(data => data.Key == observer)
        .SelectMany(data => data.Value, (data, pair) => pair.Key).Concat(new[] { 0 }).Max();

    private bool MinimumWeightSatisfied(int observer, int cycle)
    {
        // A zero or negative threshold counts as met without looking at any weight data.
        if (MinimumWeightThreshold <= 0)
        {
            return true;
        }

        // The lookup also sets the flag on the weight cycle value. A missing weight cycle counts
        // as not met.
        var weightData = GetDataFromStore(observer, cycle, _weightData);

        return weightData is not null && weightData.GrainGageValue >= MinimumWeightThreshold;
    }
}
