using ELBELIA.Devices.Actuators;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Interface for an ELBELIA Grain Gage
/// </summary>
public interface IHMGrainGage : IScriptedDevice, IPlotCollector, ITarableDevice, IActuatorProvider, IGrainMeasurer, IHmCanModule, IHMGleanable
{
	/// <summary>
	/// Gets the (Auto/Manual) mode the device is operating in
	/// </summary>
	/// <remarks>
	/// This is primarily for calibration development support so it is not a property with a default value 
	/// and the default state should be treated as unknown
	/// </remarks>
	AutoManualMode AutoManualMode { get; }

	/// <summary>
	/// Raised when the Auto/Manual mode changes
	/// </summary>
	event EventHandler AutoManualModeChanged;

	/// <summary>
	/// Gets or sets the moisture curve configuration provider
	/// </summary>
	IMoistureCurveConfigurable MoistureCurveConfigurable { get; set; }

	/// <summary>
	/// Gets the moisture curve provider
	/// </summary>
	IMoistureCurveProvider MoistureCurveProvider { get; }

	/// <summary>
	/// Raised when an error occurred sending a preview command
	/// </summary>
	/// <remarks>
	/// This really is only a problem on Wheat models in manual mode...
	/// </remarks>
	event EventHandler<ErrorEventArgs> OnPreviewCommandFailed;

	/// <summary>
	/// Raised when remote enter is pressed on the master device
	/// </summary>
	event EventHandler RemoteEnterPressed;

	/// <summary>
	/// Runs a trip cycle
	/// </summary>
	Task RunTripCycle();

	/// <summary>
	/// Sets the ELBELIA device to use the specified external trip source.
	/// </summary>
	Task SetExternalTripSource(bool isExternalTripSource);


	/// <summary>
	/// Simulates a remote-enter event on the device (may be no-op if wrong AM/M mode)
	/// </summary>
	Task SimulateRemoteEnter();

	/// <summary>
	/// Gets whether or not the device should halt operations if fails to reach limit switch evac position in a timely manner
	/// </summary>
	bool HaltOnLimitSwitchTimeout { get; }
}
