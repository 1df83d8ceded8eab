using System.ComponentModel.DataAnnotations;
using ELBELIA.Devices.Properties;

namespace ELBELIA.Devices.CAN;

/// <summary>
/// Specifies the communication transports to use when talking to an ELBELIA Gate Actuator over CAN.
/// </summary>
public enum CanCommunicationTransport
{
	/// <summary>
	/// Auto Selects - using D2XX port - this was the Classic - backwards compatible - default mode of operation
	/// </summary>
	[Display(ResourceType = typeof(Resource), Name = nameof(Resource.CanCommunicationTransport_Auto_DisplayName))]
	Auto,

	/// <summary>
	/// Serial Port - Uses a Serial Port
	/// </summary>
	[Display(ResourceType = typeof(Resource), Name = nameof(Resource.CanCommunicationTransport_SerialPort_DisplayName))]
	SerialPort,

	/// <summary>
	/// D2XX - Uses a D2XX Port
	/// </summary>
	[Display(ResourceType = typeof(Resource), Name = nameof(Resource.CanCommunicationTransport_D2XX_DisplayName))]
	D2xx
}
