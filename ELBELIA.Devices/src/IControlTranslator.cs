#nullable enable
namespace ELBELIA.Devices;

/// <summary>
/// Provides logic for identifying the control ID
/// </summary>
public interface IControlTranslator
{
	/// <summary>
	/// Gets the control which originated the command
	/// </summary>
	byte GetControlFromCommand(byte[] data);

	/// <summary>
	/// Gets the control which originated the reply (to a command)
	/// </summary>
	byte GetControlFromReply(byte[] data);
}
