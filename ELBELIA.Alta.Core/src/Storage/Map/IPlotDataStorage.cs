using ELBELIA.Alta.Map;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Storage.Map;

/// <summary>
/// An interface for receiving notifications of plot data storage operations.
/// </summary>
public interface IPlotDataPersistenceNotifier
{
	/// <summary>
	/// Raised when plot data has been saved.
	/// </summary>
	event EventHandler<PlotDataSavedEventArgs> PlotDataSaved;

	/// <summary>
	/// Raised when cycle data has been saved.
	/// </summary>
	event EventHandler<CycleDataSavedEventArgs> CycleDataSaved;

	/// <summary>
	/// Raised when sub-cycle data has been saved.
	/// </summary>
	event EventHandler<SubCycleDataSavedEventArgs> SubCycleDataSaved;
}

/// <summary>
/// An interface for saving data from the device to the plot.
/// </summary>
public interface IPlotDataStorage : IPlotDataPersistenceNotifier
{
	/// <summary>
	/// Saves the <paramref name="propertyValue"/> value for the given <paramref name="property"/> to the database for the plot.
	/// </summary>
	ValueTask SavePlotDataSourceData(IDeviceProperty property, object? propertyValue, PlotKey plotKey);
}
