namespace DorneBex.Gis.Devices.Ublox.Legacy;

public enum UbloxUtcStandard
{
    /// <summary>
    /// Implicit zero; the other values are explicit and not consecutive.
    /// </summary>
    Unspecified, // according to doc 0 => "receiver choose"
    USNO = 3,
    GLONASS = 6,
    BeiDou = 7
}
