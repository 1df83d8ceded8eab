using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

/// <summary>
/// Defines behavior for grain measurement aggregators that support sub-cycle data
/// </summary>
public interface ISubCycleGrainMeasurementAggregator : IGrainMeasurementAggregator
{
	/// <summary>
	/// Gets the current sub-cycle value
	/// </summary>
	int CurrentSubCycle { get; }

	/// <summary>
	/// Gets the moisture data for the specified cycle + subcycle
	/// </summary>
	ValueTask<GrainGageCycleValue> GetSubCycleMoistureData(int observer, int cycle, int subCycle);

	/// <summary>
	/// Gets the test weight data for the specified cycle + subcycle
	/// </summary>
	ValueTask<GrainGageCycleValue> GetSubCycleTestWeightData(int observer, int cycle, int subCycle);

	/// <summary>
	/// Gets the weight data for the specified cycle + subcycle
	/// </summary>
	ValueTask<GrainGageCycleValue> GetSubCycleWeightData(int observer, int cycle, int subCycle);

	/// <summary>
	/// Generic property getter
	/// </summary>
	object GetValue(IDeviceProperty property, int observer, GrainGageDataType type, int? counter);
}
