/*
 * Sentence codes are explicit and not sequential, so convert by value, not by declaration
 * position.
 */
namespace DorneBex.Gis.Devices.Ublox;

public enum UbloxNmeaSentence
{
    Dtm = 166,
    Gbs = 221,
    Gga = 186,
    Gll = 201,
    Gns = 181,
    Grs = 206,
    Gsa = 191,
    Gst = 211,
    Gsv = 196,
    Rlm = 1024,
    Rmc = 171,
    Vlw = 231,
    Vtg = 176,
    Zda = 216
}
