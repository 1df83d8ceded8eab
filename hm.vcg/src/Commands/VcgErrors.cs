using System.ComponentModel.DataAnnotations;


namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// GrainGage In Operation Errors
/// </summary>
/// <remarks>
/// These values are displayed for the user to diagnose
/// device malfunctions and are not to be shared under any
/// circumstances. DO NOT share the exact reason why
/// a particular cause has failed and do not provide the
/// exact threshold which caused the fault (such as excess vibration)
/// but instead display a less precise explanation.
/// Coming up with these messages can be challenging but the DirectView
/// help pages provide some excellent examples of ways to describe
/// the condition.
/// </remarks>
public enum VcgErrors
{
    /// <summary>
    /// The high byte is the group and the low byte the index: 0x01xx missing or incompatible
    /// actuator modules, 0x02xx power and sensor faults.
    /// </summary>
    [Display(Name = "None")]
    None = 0b00000000,

    [Display(Name = "Initialize Failed")]
    InitializeFailed = 0b00000001,

    [Display(Name = "Invalid GrainGage Type")]
    InvalidGrainGageType = 0b00010000,

    [Display(Name = "Invalid Collection Mode")]
    InvalidCollectionMode = 0b00010001,

    [Display(Name = "Unconfigured GrainGage Type")]
    GrainGageTypeUnconfigured = 0b00010010,

    /// <summary>
    /// For example, 0x0100 is module 1 and 0x0104 is module 5; the index starts at 0.
    /// </summary>
    [Display(Name = "Missing Actuator Module 1")]
    MissingActuatorModule1 = 0b0000000100000000,

    [Display(Name = "Missing Actuator Module 2")]
    MissingActuatorModule2 = 0b0000000100000001,

    [Display(Name = "Missing Actuator Module 3")]
    MissingActuatorModule3 = 0b0000000100000010,

    [Display(Name = "Missing Actuator Module 4")]
    MissingActuatorModule4 = 0b0000000100000011,

    [Display(Name = "Missing Actuator Module 5")]
    MissingActuatorModule5 = 0b0000000100000100,

    /// <summary>
    /// 0x0110 plus the module index minus 1, so module 3 is 0x0112.
    /// </summary>
    [Display(Name = "Actuator Module 1 Incompatible")]
    ActuatorModule1Incompatible = 0b0000000100010000,

    [Display(Name = "Actuator Module 2 Incompatible")]
    ActuatorModule2Incompatible = 0b0000000100010001,

    [Display(Name = "Actuator Module 3 Incompatible")]
    ActuatorModule3Incompatible = 0b0000000100010010,

    [Display(Name = "Actuator Module 4 Incompatible")]
    ActuatorModule4Incompatible = 0b0000000100010011,

    [Display(Name = "Actuator Module 5 Incompatible")]
    ActuatorModule5Incompatible = 0b0000000100010100,

    /// <summary>
    /// 0x0200 group: vibration, supply voltage and EM2 presence.
    /// </summary>
    [Display(Name = "ExcessVibration")]
    ExcessVibration = 0b0000001000000000,

    [Display(Name = "Low Supply Voltage")]
    LowSupplyVoltage = 0b0000001000000001,

    // There is a power supply issue causing spikes causing the kernel low voltage reset the CAN controller
    [Display(Name = "Power Supply Low Spike")]
    PowerSupplyLowSpike = 0b0000001000000010,

    [Display(Name = "High Supply Voltage")]
    HighSupplyVoltage = 0b0000001000000011,

    [Display(Name = "EM2 Moisture Sensor Not Connected")]
    MissingEM2 = 0b0000001000000100,
}
