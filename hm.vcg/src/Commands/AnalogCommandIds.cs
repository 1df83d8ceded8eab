/*
 * Holds byte command identifiers for analog weight, moisture, calibration, tare, settings and
 * level operations as compile-time constants, usable in switch labels.
 */
namespace ELBELIA.Devices.VCG.Commands;

public static class AnalogCommandIds
{
    // ReSharper disable InconsistentNaming

    public const byte GetWeightData = 122;
    /// <summary>
    /// Values are not listed in order and skip 114 and 116, so they cannot be treated as a
    /// contiguous range from 113 to 126.
    /// </summary>
    public const byte RestoreDefaults = 113;
    public const byte GetMoistureData = 123;
    public const byte StoreMoistureCurve = 119;
    public const byte RetrieveMoistureCurve = 118;
    public const byte Calibrate = 115;
    public const byte PerformTare = 117;
    public const byte StoreSettings = 121;
    public const byte RetrieveSettings = 120;
    public const byte GetAnalogReading = 126;
    public const byte SetLevelThreshold = 124;
    public const byte GetLevelReadings = 125;

    // ReSharper restore InconsistentNaming
}
