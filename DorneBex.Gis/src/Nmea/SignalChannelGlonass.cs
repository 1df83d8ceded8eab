/*
 * GLONASS signal IDs; zero means all signals, the others run 1 to 4.
 */
namespace DorneBex.Gis.Nmea;

public enum SignalChannelGlonass
{
    AllSignals = 0x00,
    G1_CA = 0x01,
    G1_P,
    G2_CA,
    GLONASS_M_G2_P
}
