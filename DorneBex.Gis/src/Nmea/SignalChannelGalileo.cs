/*
 * Galileo signal IDs; zero means all signals, the others count up from one.
 */
namespace DorneBex.Gis.Nmea;

public enum SignalChannelGalileo
{
    AllSignals = 0x00,
    E5a = 0x01,
    E5b,
    E5_ab,
    E6_A,
    E6_BC,
    L1_A,
    L1_BC
}
