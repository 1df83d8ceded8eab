using System;

namespace ELBELIA.Devices;

/// <summary>
/// Interface for a plot collector that supports advanced features
/// </summary>
public interface IAdvancedPlotCollector : IPlotCollector
{
	/// <summary>
	/// Gets or sets a value indicating whether the advanced plot collector is in developer mode.
	/// </summary>
	bool IsDeveloperModeActive { get; set; }

	/// <summary>
	/// Handles when the developer mode of the collector is activated.
	/// </summary>
	event EventHandler DeveloperModeActiveChanged;
}
