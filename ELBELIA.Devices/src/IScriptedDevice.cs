using ELBELIA.Devices.Scripting;

namespace ELBELIA.Devices;
/// <summary>
/// Defines the behavior for a device that supports scripting
/// </summary>
public interface IScriptedDevice : IDevice
{
	/// <summary>
	/// Gets the ELBELIA script runner
	/// </summary>
	IDeviceScriptRunner ScriptRunner { get; }
}
