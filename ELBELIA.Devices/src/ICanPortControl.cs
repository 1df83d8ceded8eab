using System.Threading.Tasks;

namespace ELBELIA.Devices;
/// <summary>
/// Interface for interacting with a CAN port
/// </summary>
public interface ICanPortControl
{
	/// <summary>
	/// Gets the underlying CAN port
	/// </summary>
	/// <remarks>
	/// This will be replaced with proper device modules in the future
	/// </remarks>
	ICanPort CanPort { get; }

	/// <summary>
	/// Writes data to the CAN port
	/// </summary>
	/// <param name="frame">CAN Frame</param>
	ValueTask Write(CanFrame frame);

	/// <summary>
	/// Raises the CAN data received event
	/// </summary>
	/// <param name="arg">Event Args</param>
	ValueTask RaiseCanDataReceived(CanDataReceivedEventArgs arg);

	/// <summary>
	/// Raises the CAN error received event
	/// </summary>
	/// <param name="arg">Event Args</param>
	ValueTask RaiseCanErrorReceived(CanErrorReceivedEventArgs arg);

	/// <summary>
	/// Gets whether the module is detection in progress - used in scripting callbacks
	/// </summary>
	bool IsDetectingModules { get; }
}
