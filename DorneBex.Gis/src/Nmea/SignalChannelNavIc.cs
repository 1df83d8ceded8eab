/*
 * NavIC signal IDs; zero means all signals, the others run 1 to 5.
 */
namespace DorneBex.Gis.Nmea;

public enum SignalChannelNavIc
{
    AllSignals = 0x00,
    L5_SPS = 0x01,
    S_SPS,
    L5_RS,
    S_RS,
    L1_SPS
}
