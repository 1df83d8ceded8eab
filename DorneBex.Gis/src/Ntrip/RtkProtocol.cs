/*
 * Correction transport choice; Ntrip is zero, the default value.
 */
namespace DorneBex.Gis.Ntrip;

public enum RtkProtocol
{
    Ntrip,
    DirectIp
}
