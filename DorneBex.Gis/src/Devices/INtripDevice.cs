/*
 * A device that exposes an NTRIP controller, which may be null.
 */
using DorneBex.Gis.Ntrip;

namespace DorneBex.Gis.Devices;

public interface INtripDevice
{
	NtripController? NtripController { get; }
}
