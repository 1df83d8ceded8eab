/*
 * Extends the analog command set with DSP-specific identifiers for test weight, tare, streaming
 * and firmware updates. Every constant in AnalogCommandIds appears here with the same name and
 * value.
 */
namespace ELBELIA.Devices.VCG.Commands;

public static class DspAnalogCommandIds
{
    // ReSharper disable InconsistentNaming

    public const byte GetWeightData = 122;
    public const byte RestoreDefaults = 113;
    public const byte GetMoistureData = 123;
    public const byte StoreMoistureCurve = 119;
    public const byte RetrieveMoistureCurve = 118;
    public const byte Calibrate = 115;
    /// <summary>
    /// Test-weight calibration has its own identifier, 83, apart from the general Calibrate value,
    /// 115.
    /// </summary>
    public const byte CalibrateTestWeight = 83;
    public const byte PerformTare = 117;
    public const byte StoreSettings = 121;
    public const byte RetrieveSettings = 120;
    public const byte GetAnalogReading = 126;
    public const byte SetLevelThreshold = 124;
    public const byte GetLevelReadings = 125;
    public const byte StreamSetup = 110;
    public const byte RetrieveDspFirmwareVersion = 111;
    /// <summary>
    /// Tare (90) and PerformTare (117) are separate identifiers, so changing one does not change
    /// the other.
    /// </summary>
    public const byte Tare = 90;
    public const byte TareTestWeightLoadCell = 78;
    public const byte GetTestWeightData = 94;
    public const byte PutTestWeightSetup = 86;
    public const byte GetTestWeightSetup = 88;
    public const byte SmartTestWeight = 92;
    public const byte ResetTestWeightSetup = 74;
    public const byte CheckTestWeightTare = 93;
    /// <summary>
    /// DSP and M2 firmware updates differ only by identifier: 100 for the DSP and 101 for the M2.
    /// </summary>
    public const byte UpdateDspFirmware = 100;
    public const byte UpdateM2Firmware = 101;

    // ReSharper restore InconsistentNaming
}
