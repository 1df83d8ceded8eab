/*
 * BeiDou signal IDs; zero means all signals, the others count up from one.
 */
namespace DorneBex.Gis.Nmea;

public enum SignalChannelBeiDou
{
    AllSignals = 0x00,
    B1I = 0x01,
    B1Q,
    B1C,
    B1A,
    B2_a,
    B2_b,
    B2_ab,
    B3I,
    B3Q,
    B3A,
    B2I,
    B2Q
}
