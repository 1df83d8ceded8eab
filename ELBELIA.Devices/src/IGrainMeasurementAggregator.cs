using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

/// <summary>
/// Represents the requirements for Grain Measurement results
/// </summary>
public interface IGrainMeasurementAggregator
{
	/// <summary>
	/// Gets the value used for determining if it is valid to calculate moisture based off of the weight data that has been collected.
	/// </summary>
	double MinimumWeightThreshold { get; }

	/// <summary>
	/// Returns the Moisture result from the most recent N flushes
	/// </summary>
	/// <param name="observer">The observer.</param>
	/// <param name="flushCount">The flush count.</param>
	ValueTask<GrainGagePlotValue> GetAverageMoisture(int observer, int flushCount);

	/// <summary>
	/// Returns the TestWeight result from the most recent N flushes
	/// </summary>
	/// <param name="observer">The observer.</param>
	/// <param name="flushCount">The flush count.</param>
	ValueTask<GrainGagePlotValue> GetAverageTestWeight(int observer, int flushCount);


	/// <summary>
	/// Returns the Moisture result from the specified cycle with the ordered global set of observations with flushing and infinite memory assumed
	/// </summary>
	/// <param name="observer">The observer.</param>
	/// <param name="cycle">The cycle.</param>
	ValueTask<GrainGageCycleValue> GetMoistureData(int observer, int cycle);

	/// <summary>
	/// Returns the TestWeight result from the specified cycle with the ordered global set of observations with flushing and infinite memory assumed
	/// </summary>
	/// <param name="observer">The observer.</param>
	/// <param name="cycle">The cycle.</param>
	ValueTask<GrainGageCycleValue> GetTestWeightData(int observer, int cycle);

	/// <summary>
	/// Gets the total count of all cycles measured.
	/// </summary>
	int GetTotalCycleCount(int observer);

	/// <summary>
	/// Returns the total stored Weight based off the most recent cycle.  Current model assumes total weight is last cycle's values
	/// </summary>
	/// <param name="observer">The observer.</param>
	ValueTask<GrainGagePlotValue> GetTotalWeight(int observer);

	/// <summary>
	/// Returns the Weight result from the specified cycle with the ordered global set of observations with flushing and infinite memory assumed
	/// </summary>
	/// <param name="observer">The observer.</param>
	/// <param name="cycle">The cycle.</param>
	ValueTask<GrainGageCycleValue> GetWeightData(int observer, int cycle);

	/// <summary>
	/// Returns True if moisture is associated with the selected fields and cycle
	/// </summary>
	/// <param name="observer">The observer.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	bool HasMoisture(int observer, int cycleNumber);

	/// <summary>
	/// Returns True if test weight is associated with the selected fields and cycle
	/// </summary>
	/// <param name="observer">The observer.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	bool HasTestWeight(int observer, int cycleNumber);

	/// <summary>
	/// Returns True if weight is associated with the selected fields and cycle
	/// </summary>
	/// <param name="observer">The observer.</param>
	/// <param name="cycleNumber">The cycle number.</param>
	bool HasWeight(int observer, int cycleNumber);

	/// <summary>
	/// Clears memory for the device and sets up collection for a new cycle
	/// </summary>
	/// <param name="observer">The observer.</param>
	void Reset(int observer);

	/// <summary>
	/// Sets the moisture data
	/// </summary>
	/// <param name="moisture">The moisture.</param>
	/// <param name="observer">The observer.</param>
	/// <param name="cycle">The cycle.</param>
	/// <param name="dependencies">The dependencies is a dictionary where the keys are
	/// the device properties given by the Aggregator.  The values stored will need to
	/// be cast appropriately as that aspect is not strongly typed (using 'objects')</param>
	void SetMoistureData(double moisture, int observer, int cycle, System.Collections.Generic.IReadOnlyDictionary<DevicePropertyIdentifier, object> dependencies);

	/// <summary>
	/// Sets the TestWeight data
	/// </summary>
	/// <param name="testWeight">The volume TW.</param>
	/// <param name="observer">The observer.</param>
	/// <param name="cycle">The cycle.</param>
	/// <param name="dependencies">The dependencies is a dictionary where the keys are
	/// the device properties given by the Aggregator.  The values stored will need to
	/// be cast appropriately as that aspect is not strongly typed (using 'objects')</param>
	void SetTestWeightData(double testWeight, int observer, int cycle, System.Collections.Generic.IReadOnlyDictionary<DevicePropertyIdentifier, object> dependencies);

	/// <summary>
	/// Sets the weight data
	/// </summary>
	/// <param name="weight">The weight.</param>
	/// <param name="observer">The observer.</param>
	/// <param name="cycle">The cycle.</param>
	/// <param name="dependencies">The dependencies is a dictionary where the keys are
	/// the device properties given by the Aggregator.  The values stored will need to
	/// be cast appropriately as that aspect is not strongly typed (using 'objects')</param>
	void SetWeightData(double weight, int observer, int cycle, System.Collections.Generic.IReadOnlyDictionary<DevicePropertyIdentifier, object> dependencies);
}
