namespace DorneBex.Gis.Devices.Hemisphere;

/// <summary>
/// Configuration ID constants that uniquely identify configurations to a device.
/// Values 0x00 to 0xFFFFFFF are reserved for "core" configurations.
/// </summary>
public static class HemisphereConfigurations
{
    /// <summary>
    /// Surveying Environment
    /// </summary>
    public const int Environment = 0x00;
    /// <summary>
    /// IDs must stay unique and stable because they identify a configuration to a device; add new
    /// IDs after 0x0f and never reuse one.
    /// </summary>
    public const int NmeaStrings = 0x01;
    public const int UpdateRate = 0x02;
    public const int BaudRate = 0x03;
    public const int Mask = 0x04;
    public const int Mode = 0x05;
    public const int BinaryMessages = 0x06;
    public const int ResetReceiver = 0x07;
    public const int SBAS = 0x08;
    public const int NmeaTalker = 0x09;
    public const int NmeaPrecision = 0x0a;
    public const int FirmwareUpdate = 0x0b;
    public const int BatteryReport = 0x0c;
    /// <summary>
    /// <see cref="SubscriptionFeatures"/>
    /// </summary>
    public const int Subscription = 0x0d;
    /// <summary>
    /// Subscription, SubscriptionsAvailable and SubscriptionApplyCode are consecutive IDs.
    /// </summary>
    public const int SubscriptionsAvailable = 0x0e;
    public const int SubscriptionApplyCode = 0x0f;
}
