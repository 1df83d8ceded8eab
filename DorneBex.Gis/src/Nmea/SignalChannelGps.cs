/*
 * GPS signal IDs; zero means all signals, the others run 1 to 8.
 */
namespace DorneBex.Gis.Nmea;

public enum SignalChannelGps
{
    AllSignals = 0x00,
    L1_CA = 0x01,
    L1_PY,
    L1_M,
    L2_PY,
    L2C_M,
    L2C_L,
    L5_I,
    L5_Q
}
