namespace ELBELIA.Devices.VCG;

/// <summary>
/// The <see cref="ActuatorType" />
/// is a property group used for pairing device properties into
/// actuator type series so that you can configure all the properties
/// (device settings) of the type as a group (such as TransitionTime, TimeOpen, etc.).
/// </summary>
public enum ActuatorType
{
    /// <summary>
    /// The type of actuator is unknown.
    /// </summary>
    None = 0,

    /// <summary>
    /// The pneumatic actuator type is used to control actuators that
    /// have separate pneumatic open and close actuator hold pressure
    /// adjustments and additionally have its own actuator transition time and
    /// open time.
    /// This was the standard actuator type that was used with
    /// the first generation VCG controller.
    /// </summary>
    Pneumatic,

    /// <summary>
    /// The reverse pnuematic actuator type is a series of properties used by
    /// GrainSense actuators which may not have separate pneumatic actuator
    /// open and close adjustments (they are combined into one)
    /// but do have their own transition time and time open.
    /// </summary>
    ReversePnuematic,

    /// <summary>
    /// The dual actuator type is used to enable/disable
    /// both a Pneumatic and ReversePneumatic since dual actuators can operate
    /// in both pneumatic and reverse pneumatic mode, depending on the
    /// configuration setting (BackPressure: enabled/disabled).
    /// </summary>
    Dual,

    /// <summary>
    /// The electromechanical actuator type is a series of properties used by
    /// Electromechanical actuators which may not have either separate or
    /// combined pneumatic open and close adjustments but will have their own transition time and time open.
    /// </summary>
    Electromechanical,
}
