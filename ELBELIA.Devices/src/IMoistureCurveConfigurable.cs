using System.Collections.Immutable;
using System.Threading.Tasks;
using ELBELIA.Devices.Calibration;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices;

/// <summary>
/// Defines the behavior for a device whose moisture curves can be managed and calibrated.
/// </summary>
public interface IMoistureCurveConfigurable : ICalibrationCycle
{
	/// <summary>
	/// Gets the currently active moisture curve
	/// </summary>
	MoistureCurve ActiveCurve { get; }

	/// <summary>
	/// Gets the calibrator used with the moisture curves
	/// </summary>
	ICalibrator Calibrator { get; }

	/// <summary>
	/// Gets the display name of the configurable device
	/// </summary>
	string DisplayName { get; }

	/// <summary>
	/// Gets whether the device uses linear moisture curves
	/// </summary>
	bool IsLinearCurveDevice { get; }

	/// <summary>
	/// Gets the directory where moisture curves are kept
	/// </summary>
	string MoistureCurveDirectory { get; }

	/// <summary>
	/// Gets the moisture data source
	/// </summary>
	IDataSourceProperty MoistureDataSource { get; }

	/// <summary>
	/// Gets the moisture probe temperature property
	/// </summary>
	IDeviceProperty MoistureProbeTemperatureProperty { get; }

	/// <summary>
	/// Gets the moisture voltage property
	/// </summary>
	IDeviceProperty MoistureVoltageProperty { get; }

	/// <summary>
	/// Gets the sub title of the configurable device
	/// </summary>
	string SubTitle { get; }

	/// <summary>
	/// Activates the curve with the specified name
	/// </summary>
	/// <param name="curveName">The curve name.</param>
	Task ActivateCurve(string curveName);

	/// <summary>
	/// Activates the specified curve
	/// </summary>
	/// <param name="moistureCurve">The moisture curve.</param>
	Task ActivateCurve(MoistureCurve moistureCurve);

	/// <summary>
	/// Deletes the curve with the specified name
	/// </summary>
	/// <param name="curveName">The curve name.</param>
	Task DeleteCurve(string curveName);

	/// <summary>
	/// Gets the names of the available moisture curves
	/// </summary>
	ImmutableList<string> GetAvailableMoistureCurveNames();

	/// <summary>
	/// Gets the curve with the specified name
	/// </summary>
	/// <param name="curveName">The curve name.</param>
	MoistureCurve GetCurve(string curveName);

	/// <summary>
	/// Gets whether a curve with the specified name exists
	/// </summary>
	/// <param name="curveName">The curve name.</param>
	bool HasCurve(string curveName);

	/// <summary>
	/// Refreshes the active curve
	/// </summary>
	Task<bool> RefreshActiveCurve();

	/// <summary>
	/// Updates the specified curve
	/// </summary>
	/// <param name="moistureCurve">The moisture curve.</param>
	Task UpdateCurve(MoistureCurve moistureCurve);

	/// <summary>
	/// Validates whether the curve type is supported by the device
	/// </summary>
	/// <param name="moistureCurve">The moisture curve.</param>
	bool ValidateCurveType(MoistureCurve moistureCurve);
}
