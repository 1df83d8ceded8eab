namespace ELBELIA.Devices.VCG.Emulator.H2;

/// <summary>
///     A control command meant to be applied to one or more robot actuators.
/// </summary>
public enum ActuatorCommand
{
    /// <summary>
    ///     Command the actuator to open.
    /// </summary>
    Open = 0x00,

    /// <summary>
    ///     Command the actuator to close.
    /// </summary>
    Close = 0x01,

    /// <summary>
    ///     Command the actuator to cycle.
    /// </summary>
    Cycle = 0x02,

    /// <summary>
    ///     Command the actuator to ignore this command and do nothing.
    /// </summary>
    /// <remarks>
    ///     This means whatever the state was that was last applied to the actuator before using
    ///     this function should remain the same.
    ///     For example:
    ///     Step 1 - acuator state is set to Open
    ///     Step 2 - acuator instructed with Ignore
    ///     Step 3 - acuator state will be the same as if it were after step 1 (Open).
    /// </remarks>
    Ignore = 0x03,

    /// <summary>
    ///     Command the actuator to retry the last command.
    /// </summary>
    Retry = 0x04
}
