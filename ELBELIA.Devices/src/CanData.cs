using System.ComponentModel;
using DorneBex.Core;

namespace ELBELIA.Devices;

/// <summary>
/// Represents the data that was received from a Can event and these make up the packets.
/// </summary>
public class CanData
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CanData" /> class.
    /// </summary>
    /// <param name="commandId">The command identifier.</param>
    /// <param name="sequenceNumber">The sequence number.</param>
    /// <param name="sender">The sender.</param>
    /// <param name="receiver">The receiver.</param>
    /// <param name="data">The data.</param>
    public CanData(byte commandId, byte sequenceNumber, byte sender, byte receiver, byte[] data)
    {
        // This is a plain CAN packet. IsCanOpen stays false, and GetUniversalCommandId returns
        // CommandId.
        Data = data;
        Receiver = receiver;
        Sender = sender;
        SequenceNumber = sequenceNumber;
        CommandId = commandId;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CanData" /> class representing a CANopen packet.
    /// </summary>
    /// <param name="commandSpecifier">The command specifier.</param>
    /// <param name="index">The index.</param>
    /// <param name="subIndex">Index of the sub.</param>
    /// <param name="sender">The sender.</param>
    /// <param name="receiver">The receiver.</param>
    /// <param name="data">The data.</param>
    /// <param name="packetType">The packet type.</param>
    public CanData(CanOpenSdoCommandSpecifiers commandSpecifier, short index, byte subIndex, byte sender, byte receiver, byte[] data, PacketType packetType)
    {
        // Every CANopen packet passes through here, and this is the only place IsCanOpen becomes
        // true. CommandId stays 0.
        Data = data;
        Receiver = receiver;
        Sender = sender;
        CommandSpecifier = commandSpecifier;
        Index = index;
        SubIndex = subIndex;
        IsCanOpen = true;
        PacketType = packetType;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CanData" /> class.
    /// </summary>
    /// <param name="commandId">The command identifier.</param>
    /// <param name="receiver">The receiver.</param>
    /// <param name="data">The data.</param>
    public CanData(byte commandId, byte receiver, params byte[] data)
        : this(commandId, 0, 0, receiver, data)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CanData" /> class representing a CANopen packet that is not an SDO.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <param name="sender">The sender.</param>
    /// <param name="receiver">The receiver.</param>
    /// <param name="data">The data.</param>
    /// <param name="packetType">The packet type.</param>
    /// <exception cref="System.InvalidOperationException">The packet type is an SDO packet type.</exception>
    public CanData(byte index, byte sender, byte receiver, byte[] data, PacketType packetType)
        : this(default, index, 0, sender, receiver, data, packetType)
    {
        // This runs after the chained constructor has filled every property. SDO packets need a
        // command specifier, which this overload always leaves at default. The byte index is
        // widened to short.
        if (packetType is PacketType.SdoRequest or PacketType.SdoResponse)
        {
            throw new InvalidOperationException("Use the other constructor for SDO CAN open packets so command specifier can be specified");
        }
    }

    /// <summary>
    /// Gets the command identifier.
    /// </summary>
    public byte CommandId
    {
        get;
    }

    /// <summary>
    /// Gets the SDO command specifier.
    /// </summary>
    public CanOpenSdoCommandSpecifiers CommandSpecifier
    {
        get;
    }

    /// <summary>
    /// Gets the data.
    /// </summary>
    public byte[] Data
    {
        get;
        internal set;
    }

    /// <summary>
    /// Gets or sets the node identifier of the host.
    /// </summary>
    public static byte? HostNodeId
    {
        // Static, so one value is shared by every packet in the process. It is null until set.
        // GetSlaveCanAddress uses it to tell host from slave when both ends are nonzero.
        get;
        set;
    }

    /// <summary>
    /// Gets the index.
    /// </summary>
    public short Index
    {
        get;
    }

    /// <summary>
    /// Gets a value indicating whether this instance is a CANopen packet.
    /// </summary>
    public bool IsCanOpen
    {
        get;
    }

    /// <summary>
    /// Gets a value indicating whether this instance is a remote transmission request.
    /// </summary>
    public bool IsRemoteTransmissionRequest
    {
        get;
        protected internal set;
    }

    /// <summary>
    /// Gets the packet type.
    /// </summary>
    public PacketType PacketType
    {
        get;
    }

    /// <summary>
    /// Gets the receiver.
    /// </summary>
    public byte Receiver
    {
        get;
    }

    /// <summary>
    /// Gets the sender.
    /// </summary>
    public byte Sender
    {
        get;
    }

    /// <summary>
    /// Gets the sequence number.
    /// </summary>
    public byte SequenceNumber
    {
        get;
        internal set;
    }

    /// <summary>
    /// Gets the sub index.
    /// </summary>
    public byte SubIndex
    {
        get;
    }

    /// <summary>
    /// Gets the timestamp.
    /// </summary>
    public DateTime? Timestamp
    {
        get;
        protected internal set;
    }

    /// <summary>
    /// Creates a new instance of <see cref="CanData" /> representing a <see cref="PacketType.ErrorPdo" />.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="sender">The identifier of the sender.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateErrorData(byte[] data, byte sender)
    {
        // Index and receiver are 0, so GetSlaveCanAddress returns the sender.
        // GetUniversalCommandId gives 0x80 + sender, for example 0x85 for sender 0x05.
        return new CanData(0, sender, 0, data, PacketType.ErrorPdo);
    }

    /// <summary>
    /// Creates a new instance of <see cref="CanData" /> representing a <see cref="PacketType.Nmt" />.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="sender">The identifier of the sender.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateNmtData(byte[] data, byte sender)
    {
        // GetUniversalCommandId gives 0x700 + sender, for example 0x705 for sender 0x05.
        return new CanData(0, sender, 0, data, PacketType.Nmt);
    }

    /// <summary>
    /// Creates a new instance of <see cref="CanData" /> representing a <see cref="PacketType.Rpdo1" />.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="receiver">The receiver.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateRpdo1Data(byte[] data, byte receiver)
    {
        // The number passed to CreateRpdoData both selects the packet type and becomes Index.
        return CreateRpdoData(data, 0x1, receiver);
    }

    /// <summary>
    /// Creates a new instance of <see cref="CanData" /> representing a <see cref="PacketType.Rpdo2" />.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="receiver">The receiver.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateRpdo2Data(byte[] data, byte receiver)
    {
        return CreateRpdoData(data, 0x2, receiver);
    }

    /// <summary>
    /// Creates a new instance of <see cref="CanData" /> representing a <see cref="PacketType.Rpdo3" />.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="receiver">The receiver.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateRpdo3Data(byte[] data, byte receiver)
    {
        return CreateRpdoData(data, 0x3, receiver);
    }

    /// <summary>
    /// Creates a new instance of <see cref="CanData" /> representing a <see cref="PacketType.Rpdo4" />.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="receiver">The receiver.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateRpdo4Data(byte[] data, byte receiver)
    {
        return CreateRpdoData(data, 0x4, receiver);
    }

    /// <summary>
    /// Creates a new instance of <see cref="CanData" /> representing an RPDO packet.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="index">The index.</param>
    /// <param name="receiver">The receiver.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateRpdoData(byte[] data, byte index, byte receiver)
    {
        // Sender is 0, so GetSlaveCanAddress returns the receiver. GetCommandId adds Index for
        // RPDO2-4: CreateRpdo2Data(data, 0x05) yields 0x300 + 0x05 + 2 = 0x307, while RPDO1 ignores
        // Index and yields 0x205.
        return new CanData(index, 0, receiver, data, CanOpen.GetRpdoPacketTypeFromIndex(index));
    }

    /// <summary>
    /// Creates a new instance of <see cref="CanData" /> representing a <see cref="PacketType.SdoRequest" />.
    /// </summary>
    /// <param name="isWriteRequest">if set to <c>true</c> [is write request].</param>
    /// <param name="index">The index.</param>
    /// <param name="subIndex">Index of the sub.</param>
    /// <param name="receiver">The receiver.</param>
    /// <param name="data">The data (array of 8 bytes containing the parameters of the requested index).</param>
    /// <returns>CanData.</returns>
    public static CanData CreateSdoRequest(bool isWriteRequest, short index, byte subIndex, byte receiver, byte[] data = null)
    {
        // A write uses WriteRequest and a read uses ReadRequest. Sender and
        // Receiver are both the target node, so GetSlaveCanAddress returns that node in every
        // case.
        return new CanData(isWriteRequest ? CanOpenSdoCommandSpecifiers.WriteRequest : CanOpenSdoCommandSpecifiers.ReadRequest,
                           index, subIndex, receiver, receiver, data, PacketType.SdoRequest);
    }

    /// <summary>
    /// Creates a new instance of <see cref="CanData" /> representing a <see cref="PacketType.SdoRequest" />.
    /// </summary>
    /// <param name="isWriteRequest">if set to <c>true</c> [is write request].</param>
    /// <param name="sdoIndex">Index of the sdo.</param>
    /// <param name="subIndex">Index of the sub.</param>
    /// <param name="receiver">The receiver.</param>
    /// <param name="data">The data.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateSdoRequest(bool isWriteRequest, short sdoIndex, byte subIndex, byte[] data, byte receiver)
    {
        // Only the parameter order differs, and here data is required rather than optional.
        return CreateSdoRequest(isWriteRequest, sdoIndex, subIndex, receiver, data);
    }

    /// <summary>
    /// Creates a new instance of <see cref="CanData" /> representing a <see cref="PacketType.SdoResponse" />.
    /// </summary>
    /// <param name="commandSpecifier">The command specifier.</param>
    /// <param name="index">The index.</param>
    /// <param name="subIndex">Index of the sub.</param>
    /// <param name="sender">The sender.</param>
    /// <param name="receiver">The receiver.</param>
    /// <param name="data">The data (array of 8 bytes containing the parameters of the index).</param>
    /// <returns>CanData.</returns>
    public static CanData CreateSdoResponse(CanOpenSdoCommandSpecifiers commandSpecifier, short index, byte subIndex, byte sender, byte receiver, byte[] data = null)
    {
        // For SDO packets GetUniversalCommandId returns the index itself and ignores both nodes.
        return new CanData(commandSpecifier, index, subIndex, sender, receiver, data, PacketType.SdoResponse);
    }

    /// <summary>
    /// Creates the TDPO4 remote transmit request.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="receiver">The receiver.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateTdpo4RTRData(byte[] data, byte receiver)
    {
        // The node is passed on as the TPDO sender, so it ends up in Sender. Only the remote
        // transmission flag is added.
        var result = CreateTpdo4Data(data, receiver);
        result.IsRemoteTransmissionRequest = true;
        return result;
    }

    /// <summary>
    /// Creates the TPDO1 response.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="sender">The sender.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateTpdo1Data(byte[] data, byte sender)
    {
        return CreateTpdoData(data, 0x1, sender);
    }

    /// <summary>
    /// Creates the TPDO2 response.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="sender">The sender.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateTpdo2Data(byte[] data, byte sender)
    {
        return CreateTpdoData(data, 0x2, sender);
    }

    /// <summary>
    /// Creates the TPDO3 response.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="sender">The sender.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateTpdo3Data(byte[] data, byte sender)
    {
        return CreateTpdoData(data, 0x3, sender);
    }

    /// <summary>
    /// Creates the TPDO4 response.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="sender">The sender.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateTpdo4Data(byte[] data, byte sender)
    {
        return CreateTpdoData(data, 0x4, sender);
    }

    /// <summary>
    /// Creates the TPDO TPDO response.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="index">The index.</param>
    /// <param name="sender">The sender.</param>
    /// <returns>CanData.</returns>
    public static CanData CreateTpdoData(byte[] data, byte index, byte sender)
    {
        // The index argument only picks the TPDO packet type. Index is taken from the first data
        // byte, or 0 when that yields null. GetCommandId then adds it for TPDO2-4: sender 0x05
        // with first byte 0x01 as TPDO2 gives 0x280 + 0x05 + 0x01 = 0x286.
        return new CanData(ObjectExtensions.NullableFlatMap2(data, d => (byte?)d[0]) ?? default,
                           sender, 0, data, CanOpen.GetTpdoPacketTypeFromIndex(index));
    }

    /// <summary>
    /// Gets a command id that can be used on all packet types based on the data passed.
    /// The default value of index is 0 and NodeId is 0 so the user needs to be aware of
    /// what they are doing.
    /// For <see cref="CanData.CreateSdoResponse(CanOpenSdoCommandSpecifiers, short, byte, byte, byte, byte[])" />
    /// the index is the index of the SDO response from the Canopen device to the other device.
    /// <see href="http://wiki.docklight.de/index.php?title=CANopen_Commands" />
    /// </summary>
    /// <param name="type">The type.</param>
    /// <param name="nodeId">The node identifier.</param>
    /// <param name="index">The index. Zero based index.</param>
    /// <returns>System.Int16.</returns>
    /// <exception cref="System.ArgumentException">Unknown packet type.</exception>
    public static short GetCommandId(PacketType type, byte nodeId, short index = 0)
    {
        // SDO types return index unchanged and ignore nodeId. TPDO1, RPDO1 and NMT ignore index.
        // For example, TPDO3 with node 0x0A and index 0 gives 0x38A. Any packet type not listed
        // throws.
        return type switch
        {
            PacketType.SdoResponse => index,
            PacketType.SdoRequest => index,
            PacketType.Nmt => (short)(0x700 + nodeId),
            PacketType.Tpdo1 => (short)(0x180 + nodeId),
            PacketType.Tpdo2 => (short)(0x280 + nodeId + index),
            PacketType.Tpdo3 => (short)(0x380 + nodeId + index),
            PacketType.Tpdo4 => (short)(0x480 + nodeId + index),
            PacketType.Rpdo1 => (short)(0x200 + nodeId),
            PacketType.Rpdo2 => (short)(0x300 + nodeId + index),
            PacketType.Rpdo3 => (short)(0x400 + nodeId + index),
            PacketType.Rpdo4 => (short)(0x500 + nodeId + index),
            PacketType.ErrorPdo => (short)(0x80 + nodeId + index),
            _ => throw new ArgumentException("Unknown packet type.")
        };
    }

    /// <summary>
    /// Gets the slave can address.
    /// </summary>
    /// <returns>System.Byte.</returns>
    /// <exception cref="System.InvalidOperationException"></exception>
    public byte GetSlaveCanAddress()
    {
        // For CANopen, a zero on either side marks the other side as the slave. When both sides
        // are set, the side that is not HostNodeId is the slave.
        if (IsCanOpen)
        {
            if (Sender == 0)
            {
                return Receiver;
            }
            else if (Receiver == 0)
            {
                return Sender;
            }
            else
            {
                // With HostNodeId null, both lifted comparisons are false and the rule below
                // decides.
                if (Sender == HostNodeId)
                {
                    return Receiver;
                }
                else if (Receiver == HostNodeId)
                {
                    return Sender;
                }
            }
        }

        // Plain CAN packets, and CANopen packets where neither side matches HostNodeId, prefer a
        // nonzero Sender, then a nonzero Receiver.
        if (Sender != 0)
        {
            return Sender;
        }
        else if (Receiver != 0)
        {
            return Receiver;
        }

        if (Sender == 0)
        {
            return Receiver;
        }

        return Receiver == 0 || Receiver == byte.MaxValue ? Sender : throw new InvalidOperationException(
            string.Format(ELBELIA.Devices.Properties.Resource.CanData_GetSlaveCanAddress_Could_not_determine_CAN_Address_from_can_data_with_sender__0_X2__and_receiver__1_X2_, Sender,
                          Receiver));
    }

    /// <summary>
    /// Gets the command id.
    /// </summary>
    /// <returns>System.Int16.</returns>
    public short GetUniversalCommandId()
    {
        // CANopen ids are derived from PacketType, the node (Sender, or Receiver when Sender is 0)
        // and Index, so the same inputs always give the same id. Plain packets return CommandId
        // widened to short.
        return IsCanOpen ? GetCommandId(PacketType, Sender == 0 ? Receiver : Sender, Index) : CommandId;
    }

    /// <summary>
    /// Converts a CAN Data packet to the CANopen protocol (CiA-301), by turnings its data into an 8-byte per CiA-301 standard.
    /// </summary>
    /// <returns>CanOpenFrame.</returns>
    public CanOpenFrame ToCanOpenFrame()
    {
        return CanOpenFrame.ToCanOpenFrame(this);
    }

    /// <inheritdoc />
    [Localizable(false)]
    public override string ToString()
    {
        if (IsCanOpen)
        {
            // Null Data prints as an empty byte list, and a null Timestamp leaves the time blank.
            return $"{PacketType} TX: {Sender:X2} Index: {Index:X2} SubIndex: {SubIndex:X2} T: {Timestamp:HH:mm:ss.fff} ({BitConverter.ToString(Data ?? Array.Empty<byte>())})";
        }

        return $"ID: {GetUniversalCommandId():X2}, RX: {Receiver:X2}, TX: {Sender:X2}, T: {Timestamp:HH:mm:ss.fff} ({BitConverter.ToString(Data ?? Array.Empty<byte>())})";
    }
}
