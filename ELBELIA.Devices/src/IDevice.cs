using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

/// <summary>
/// Base device interface
/// </summary>
public interface IDevice : IAsyncDisposable, IEnableable, IComponentContainer
{
	/// <summary>
	/// Gets the collection of device modules
	/// </summary>
	IReadOnlyList<IDeviceModule> DeviceModules { get; }

	/// <summary>
	/// Gets or sets whether or not the Emulator is Enabled when communicating with the device.
	/// </summary>
	bool EnableEmulator { get; set; }

	/// <summary>
	/// Raised when an error event is raised via call to any Raise/asynchronous event, including device disconnect
	/// </summary>
	/// <remarks>
	/// Subscribers should be aware that a device connect operation will unsubscribe all event
	/// listeners before connecting.
	/// </remarks>
	event EventHandler<ErrorEventArgs> ErrorOccurred;

	/// <summary>
	/// Gets the cycle value for the generic data source
	/// </summary>
	CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer, int currentCycle);

	/// <summary>
	/// Gets the cycle value for the generic data source
	/// </summary>
	CycleValue GetCycleValue(IDataSourceProperty dataSource, int observer, int currentCycle, int range, int row);

	/// <summary>
	/// Gets the plot value for the given source and information
	/// </summary>
	PlotValue GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles);

	/// <summary>
	/// Gets the plot value for the generic data source
	/// </summary>
	PlotValue GetPlotValue(IDataSourceProperty dataSource, int observer, int completedCycles, int range, int row);

	/// <summary>
	/// Raised when the device abnormally stops a plot
	/// </summary>
	event EventHandler<HaltedEventArgs> Halted;

	/// <summary>
	/// Gets or sets the associated preferred display units type
	/// </summary>
	Units PreferredUnits { get; set; }

	/// <summary>
	/// Raise the device disabled event
	/// </summary>
	ValueTask RaiseDeviceDisabled(DisabledEventArgs args);

	/// <summary>
	/// Raise the device enabled event
	/// </summary>
	ValueTask RaiseDeviceEnabled(EnabledEventArgs args);

	/// <summary>
	/// Gets or sets whether settings should refresh on attach
	/// </summary>
	Boolean SkipSettingsRefresh { get; set; }

	/// <summary>
	/// Gets whether the device supports emulation
	/// </summary>
	bool SupportsEmulation { get; }

	/// <summary>
	/// Raised when a plot has been resumed
	/// </summary>
	event EventHandler Resumed;

	/// <summary>
	/// Gets the version associated with this device.
	/// </summary>
	string Version { get; }

	/// <summary>
	/// Gets information about this device
	/// </summary>
	string Name { get; }

	/// <summary>
	/// Raised when a non-fatal warning has occurred
	/// </summary>
	event EventHandler<WarningEventArgs> WarningOccurred;
}
