namespace ELBELIA.Devices.VCG.Commands;

public enum VCGActuatorState
{
    /// <summary>
    /// Module is not updating its state on a fixed interval because it is not transmitting the DigitalInputData_TPDO
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Module has reported this actuator closed recently.
    /// </summary>
    Close = 1,

    /// <summary>
    /// Module has reported this actuator open recently.
    /// </summary>
    Open = 2,

    /// <summary>
    /// Module has commanded this actuator to close recently.
    /// </summary>
    Closing = 3,

    /// <summary>
    /// Module has commanded this actuator to open recently.
    /// </summary>
    Opening = 4,

    /// <summary>
    /// Failure states reported when a move does not complete.
    /// </summary>
    OpenFail = 5,
    CloseFail = 6,
}
