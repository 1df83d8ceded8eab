using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using System.Runtime.CompilerServices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Adds the H2 sensor, curve, version and system info commands to the base VCG command set.
/// </summary>
public interface IH2VCGCommands : IVcgCommands
{
	/// <summary>
	/// Version query commands for the EM2 moisture sensor.
	/// </summary>
	public EM2VersionCommands EM2Version { get; }

	/// <summary>
	/// Gets the leve sensor.
	/// </summary>
	/// <value>
	/// The leve sensor.
	/// </value>
	public LevelSensorSdoCommands LevelSensor { get; }

	/// <summary>
	/// Gets the moisture curve.
	/// </summary>
	/// <value>
	/// The moisture curve.
	/// </value>
	public MoistureCurveCommands MoistureCurve { get; }

	/// <summary>
	/// Gets the moisture grain type for guessing the moisture algorithm for EM2.
	/// </summary>
	/// <value>
	/// The moisture grain type.
	/// </value>
	public MoistureGrainTypeDiscoverySdoCommands MoistureGrainTypeDiscovery { get; }

	/// <summary>Gets the moisture sensor.</summary>
	/// <value>The moisture sensor.</value>
	public MoistureSensorSdoCommands MoistureSensor { get; }

	/// <summary>
	/// Gets the system information.
	/// </summary>
	/// <value>
	/// The system information.
	/// </value>
	public SystemInfoSdoCommands SystemInfo { get; }
}
