namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// This enum is a list of named object IDs for VCG commands.
/// It has to be sequentially numbered from 0 to n and so it CANNOT contain any
/// gaps in the numbering.
/// Each value corresponds to a command that is associated with an
/// instance of IH2GrainGage (including its module instances).
/// </summary>
public enum H2VCGCommandKeys
{
    /// <summary>
    /// Values index commands in order, so a new key takes the next number, 27, and no gap may
    /// appear.
    /// </summary>
    MirusHeartBeat = 0,
    ResetNode = 1,
    Rpdo1 = 2,
    Tpdo1 = 3,
    SystemInfoSdo = 4,
    WeightSdo = 5,
    MoistureSdo = 6,
    SystemSettings = 7,
    Cci = 8,
    RemoteEnter = 9,
    MoistureCurve = 10,

    TestWeightSdo = 11,

    /// <summary>
    /// This command is used to query the DSP board chassis.
    /// </summary>
    DspChassis = 12,

    /// <summary>
    /// This command is used to issue any commands specific to the VCG DSP module on the M2 controller box, like Tare.
    /// </summary>
    DspModule = 13,
    Tpdo4 = 14,
    Tpdo2 = 15,
    Calibration = 16,
    FirmwareUpdate = 17,
    FactoryReset = 18,
    LevelSensor = 19,
    ActuatorModules = 20,
    ActuatorModuleSystemSettings = 21,
    ActuatorMappings = 22,
    EM2Version = 23,
    ConstituentOffsets = 24,
    RawData = 25,
    MoistureGrainTypeDiscovery = 26,

    /// <summary>
    /// 65536 starts a separate range for kernel commands, well above the sequential keys.
    /// </summary>
    KernelBase = 1 << 16,
}
