/*
 * Receiver models; Unknown is zero, the default value.
 */
namespace DorneBex.Gis.Devices.Ublox;

public enum UbloxReceiverType
{
    Unknown,
    M8N,
    M8T,
    F9P,
    X20,
    F20
}
