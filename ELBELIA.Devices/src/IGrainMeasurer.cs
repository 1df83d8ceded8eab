namespace ELBELIA.Devices;

/// <summary>
/// Describes behavior for classes which retrieve/display grain measurement information
/// </summary>
public interface IGrainMeasurer
{
	/// <summary>
	/// Gets the count of flushes during strip
	/// </summary>
	int FlushesDuringStrip { get; }

	/// <summary>
	/// Gets the GrainMeasurementAggregator instance
	/// </summary>
	IGrainMeasurementAggregator GrainMeasurementAggregator { get; }

	/// <summary>
	/// Gets if this device requires a minimum weight threshold to calculate moisture if a minimum eact threshold is required
	/// </summary>
	double MinimumWeightThreshold { get; }

	/// <summary>
	/// This property is needed to determine whether the device requires test a weight type
	/// </summary>
	bool MoistureConnected { get; }

	/// <summary>
	/// Gets whether the device has a moisture data source configured
	/// </summary>
	DeviceProperties.IDataSourceProperty MoistureDataSource { get; }

	/// <summary>
	/// This property is needed to determine whether the device requires a repetitive test cycle
	/// </summary>
	MoistureRequirementType MoistureRequired { get; }

	/// <summary>
	/// This property is needed to determine whether the device is capable of a repetitive weight test cycle
	/// </summary>
	bool RepetitiveWeightSupported { get; }

	/// <summary>
	/// Gets whether the device has a test weight data source configured
	/// </summary>
	DeviceProperties.IDataSourceProperty TestWeightDataSource { get; }

	/// <summary>
	/// This property is needed to determine whether the device requires test a weight type
	/// </summary>
	/// <remarks>
	/// If TestWeightType is Volume, the TW appears in the Volume TW field
	/// <para>
	/// if TestWeightType is EM, the TW appears in the EM TW field
	/// </para>
	/// </remarks>
	TestWeightType TestWeightType { get; }

	/// <summary>
	/// Gets whether the device has a weight data source configured
	/// </summary>
	DeviceProperties.IDataSourceProperty WeightDataSource { get; }
}
