using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Interface representing an ELBELIA Module over CAN
/// </summary>
/// <remarks>
/// All CANModule based ELBELIA Devices support CAN Ports so this interface provides that access
/// <para></para>
/// This interface exists in part to resolve circular dependency issues
/// </remarks>
public interface IHmCanModule
{
	/// <summary>
	/// Gets this Module's CAN port
	/// </summary>
	ICanPort CanPort { get; }

	/// <summary>
	/// Gets or sets why module should skip initialization steps
	/// </summary>
	bool SkipInitialization { get; set; }

	/// <summary>
	/// Gets or sets why module should skip CAN validation upon detecting the module
	/// </summary>
	bool SkipModuleValidation { get; set; }

	/// <summary>
	/// Asynchronously resets any configuration setting override that has been set for the CAN module.
	/// </summary>
	Task ResetSettings();
}
