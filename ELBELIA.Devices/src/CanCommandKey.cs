namespace ELBELIA.Devices;

/// <summary>
/// Identifies a CAN command by its CAN address, command id and control byte.
/// </summary>
public struct CanCommandKey
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CanCommandKey" /> struct.
    /// </summary>
    /// <param name="canAddress">The CAN address.</param>
    /// <param name="commandId">The command identifier.</param>
    /// <param name="control">The control byte.</param>
    public CanCommandKey(byte canAddress, short commandId, byte control)
    {
        // Control is 0 unless given, so keys built with the shorter constructors only match keys
        // whose control byte is 0.
        CanAddress = canAddress;
        CommandId = commandId;
        Control = control;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CanCommandKey" /> struct.
    /// </summary>
    /// <param name="canAddress">The CAN address.</param>
    /// <param name="commandId">The command identifier.</param>
    public CanCommandKey(byte canAddress, short commandId)
        : this(canAddress, commandId, 0)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CanCommandKey" /> struct.
    /// </summary>
    /// <param name="canAddress">The CAN address.</param>
    /// <param name="commandId">The command identifier.</param>
    public CanCommandKey(byte canAddress, byte commandId)
        : this(canAddress, (short)commandId, 0)
    {
    }

    /// <summary>
    /// Gets the CAN address.
    /// </summary>
    public byte CanAddress
    {
        get;
    }

    /// <summary>
    /// Gets the command identifier.
    /// </summary>
    public short CommandId
    {
        get;
    }

    /// <summary>
    /// Gets the control byte.
    /// </summary>
    public byte Control
    {
        get;
    }

    /// <summary>
    /// Determines whether this key equals the other key.
    /// </summary>
    /// <param name="other">The other key.</param>
    /// <returns><c>true</c> if the keys are equal; otherwise, <c>false</c>.</returns>
    public bool Equals(CanCommandKey other)
    {
        // All three fields must match. The byte and short constructors give equal keys for the
        // same numeric id, for example 0x21 either way.
        return CanAddress == other.CanAddress && CommandId == other.CommandId && Control == other.Control;
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        return obj is CanCommandKey other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // unchecked lets the multiply-and-xor wrap instead of throwing when overflow checking is
        // turned on for the build.
        unchecked
        {
            var hashCode = CanAddress.GetHashCode();
            hashCode = (hashCode * 397) ^ CommandId.GetHashCode();
            hashCode = (hashCode * 397) ^ Control.GetHashCode();
            return hashCode;
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // X2 pads to at least two digits. Ids above 0xFF, such as 0x705, print with three.
        return $"CANAddress: {CanAddress:X2}, CommandId: {CommandId:X2}, Control: {Control:X2}";
    }
}
