/*
 * NTRIP authentication schemes with explicit values; None is zero.
 */
namespace DorneBex.Gis.Ntrip;

public enum NTripAuthenticationType
{
    None = 0,
    Basic = 1,
    Digest = 2
}
