namespace DorneBex.Gis.Devices.Ublox.Legacy;

/// <summary>
/// Group keys and setting keys share values: NmeaLoggingGroupKey and NmeaMessages are both 0x00,
/// and AdvancedGroupKey and UpdateRate are both 0x01.
/// </summary>
public static class UbloxConfigurationKeys
{
    // These are IDs specific to classic ublox configurations (NOT the 9th-gen integer keys).

    public const int MainGroup = -1;

    /// <summary>
    /// This group of settings are geared toward novice GPS users.
    /// </summary>
    public const int NmeaLoggingGroupKey = 0x00;

    /// <summary>
    /// This group of settings are geared toward expert GPS users.
    /// </summary>
    public const int AdvancedGroupKey = 0x01;

    public const int NmeaMessages = 0x00;
    public const int UpdateRate = 0x01;
    /// <summary>
    /// Out of numeric order; Constellation takes 0x07, between StaticHoldThreshold and
    /// ResetReceiver.
    /// </summary>
    public const int Constellation = 0x07;

    /// <summary>
    /// <see cref="UbloxPlatform"/>
    /// </summary>
    public const int Environment = 0x02;

    public const int Sbas = 0x03;
    public const int SbasUsage = 0x04;

    /// <summary>
    /// <see cref="Nav5Bitfield.MinEl"/>
    /// </summary>
    public const int MaskAngle = 0x05;

    /// <summary>
    /// <see cref="Nav5Bitfield.StaticHoldMask"/>
    /// </summary>
    public const int StaticHoldThreshold = 0x06;

    /// <summary>
    /// IDs 0x00 to 0x09 are all taken; the next new setting needs 0x0a.
    /// </summary>
    public const int ResetReceiver = 0x08;

    /// <summary>
    /// <see cref="NmeaTalkerIds" />
    /// </summary>
    public const int NmeaTalker = 0x09;
}
