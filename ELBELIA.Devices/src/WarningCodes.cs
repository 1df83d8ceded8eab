namespace ELBELIA.Devices;

/// <summary>
/// Device Warnings part of the <see cref="IDevice"/> contract <seealso cref="WarningEventArgs"/>
/// </summary>
public enum WarningCodes
{
	/// <summary>
	/// Command failed
	/// </summary>
	CommandFailed = 1,

	/// <summary>
	/// Overflow - Device Measurement Overflow
	/// </summary>
	Overflow,

	/// <summary>
	/// LimitSwitch - Timeout moving actuators
	/// </summary>
	LimitSwitchTimeout,

	/// <summary>
	/// EvacLocked - Attempted to initiate a plot while the device was locked
	/// </summary>
	EvacLocked,

	/// <summary>
	/// TareWarning - At the time of a Tare operation, the moisture or test weight outputs are not expected
	/// </summary>
	TareWarning,

	/// <summary>
	/// DataWarning - At the time of data collection, the result for one or more of the parameters (moisture, test weight, weight, temperature) returned an overflow/out-of-range response
	/// </summary>
	DataWarning
}
