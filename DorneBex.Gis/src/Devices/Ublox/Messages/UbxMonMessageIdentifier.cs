namespace DorneBex.Gis.Devices.Ublox.Messages;

/// <summary>
/// Message ids of the UBX MON class.
/// </summary>
public enum UbxMonMessageIdentifier : byte
{
    MonGnss = 0x28
}
