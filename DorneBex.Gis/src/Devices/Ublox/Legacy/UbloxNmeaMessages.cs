namespace DorneBex.Gis.Devices.Ublox.Legacy;

/// <summary>
/// Byte values are explicit and unordered; matching is by value, not by position.
/// </summary>
public enum UbloxNmeaMessages : byte
{
    Gga = 0,
    Gll = 1,
    Gsa = 2,
    Gsv = 3,
    Rmc = 4,
    Vtg = 5,

    /// <summary>
    /// Operating mode, used for debugging
    /// (sometimes not present on some configurations)
    /// </summary>
    Txt = 65,

    /// <summary>
    /// The query messages take 64 to 68, next to Txt at 65.
    /// </summary>
    Gbq = 68,
    Glq = 67,
    Gnq = 66,
    Gpq = 64,
    Grs = 6,
    Gst = 7,
    Zda = 8,
    Gbs = 9,
    Dtm = 10,
    Vlw = 15,
    Gns = 13
}
