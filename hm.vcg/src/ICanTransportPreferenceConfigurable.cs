/*
 * Exposes a device setting that selects the CAN communication transport to use.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.CAN;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices.VCG;
public interface ICanTransportPreferenceConfigurable
{
	DeviceSetting<CanCommunicationTransport> CanCommunicationTransportSetting { get; }
}
