using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

/// <summary>
/// Defines behavior services provided by various hm devices.
/// </summary>
public interface IMoistureCurveProvider
{
	/// <summary>
	/// Gets the MoistureCurve property currently in use by the device it is attached to
	/// </summary>
	MoistureCurve MoistureCurve { get; }

	/// <summary>
	/// Gets the probe temperature.
	/// </summary>
	IDeviceProperty ProbeTemperatureProperty { get; }

	/// <summary>
	/// Gets the moisture voltage.
	/// </summary>
	IDeviceProperty MoistureVoltageProperty { get; }

	/// <summary>
	/// Loads the moisture curve.
	/// </summary>
	/// <param name="curve">The curve.</param>
	Task LoadMoistureCurve(MoistureCurve curve);

	/// <summary>
	/// Resets the moisture curve.
	/// </summary>
	Task ResetMoistureCurve();

	/// <summary>
	/// Attempts to re-download the moisture curve.
	/// </summary>
	Task RetrieveMoistureCurve();
}
