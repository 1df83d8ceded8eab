namespace DorneBex.Gis.Devices.Ublox.Messages;

/// <summary>
/// UBX message classes.
/// </summary>
public enum UbloxClass : byte
{
    UbxClassMon = 0x0A
}
