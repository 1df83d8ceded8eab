namespace ELBELIA.Devices;

/// <summary>
/// Well known return codes for CAN commands
/// </summary>
public static class CanCommandReturnCodes
{
    /// <summary>
    /// The command failed because the packet received was invalid.
    /// </summary>
    public const int InavlidPacket = -1;

    /// <summary>
    /// The command was successful.
    /// </summary>
    public const int Success = 0;

    /// <summary>
    /// The command target could not be located.
    /// </summary>
    public const int UnregisteredDestination = 3;

    /// <summary>
    /// The CAN port the command was sent on is unavailable.
    /// </summary>
    public const int CanPortUnavailable = 4;

    /// <summary>
    /// The command was sent; but a reply has not been received as of yet
    /// </summary>
    public const int Pending = 116;

    /// <summary>
    /// The reply timed out before being received.
    /// </summary>
    public const int TimedOut = 121;
}
