/*
 * Two connection states; Disconnected is zero, the default value.
 */
namespace DorneBex.Gis.Ntrip;

public enum NtripConnectionState
{
    Disconnected,
    Connected,
}
