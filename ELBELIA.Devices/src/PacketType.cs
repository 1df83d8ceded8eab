using System;
using System.Collections.Generic;
using ByteList = System.Collections.Generic.List<byte>;

namespace ELBELIA.Devices;

/// <summary>
/// Specifies the packet types defined for the CAN protocol.
/// </summary>
public enum PacketType
{
	/// <summary>
	/// Indicates the packet type is unknown.
	/// </summary>
	Unknown = 0,

	/// <summary>
	/// Indicates the packet is a single packet.
	/// </summary>
	Single = 1,

	/// <summary>
	/// Indicates the packet is a request-to-send.
	/// </summary>
	RequestToSend = 2,

	/// <summary>
	/// Indicates the packet is a clear-to-send.
	/// </summary>
	ClearToSend = 3,

	/// <summary>
	/// Indicates the packet is a end-of-message.
	/// </summary>
	EndOfMessage = 4,

	/// <summary>
	/// Indicates the packet is an abort-transmission.
	/// </summary>
	AbortTransmission = 5,

	/// <summary>
	/// Indicates the packet is a multi-packet data.
	/// </summary>
	MultiPacketData = 6,

	/// <summary>
	/// Indicates the packet is a CANOpen (NMT) packet.
	/// </summary>
	Nmt = 100,

	/// <summary>
	/// Indicates the packet is an SDO response packet.
	/// </summary>
	SdoResponse = 101,

	/// <summary>
	/// Indicates the packet is an SDO request packet.
	/// </summary>
	SdoRequest = 102,

	/// <summary>
	/// Indicates the packet is a TPDO 1 packet.
	/// </summary>
	Tpdo1 = 103,

	/// <summary>
	/// Indicates the packet is a TPDO 2.
	/// </summary>
	Tpdo2 = 104,

	/// <summary>
	/// Indicates the packet is a TPDO 3.
	/// </summary>
	Tpdo3 = 105,

	/// <summary>
	/// Indicates the packet is a TPDO 4.
	/// </summary>
	Tpdo4 = 106,

	/// <summary>
	/// Indicates the packet is a RPDO 1.
	/// </summary>
	Rpdo1 = 107,

	/// <summary>
	/// Indicates the packet is a RPDO 2.
	/// </summary>
	Rpdo2 = 108,

	/// <summary>
	/// Indicates the packet is a RPDO 3.
	/// </summary>
	Rpdo3 = 109,

	/// <summary>
	/// Indicates the packet is a RPDO 4.
	/// </summary>
	Rpdo4 = 110,

	/// <summary>
	/// Indicates the packet is an error PDO.
	/// </summary>
	ErrorPdo = 111,

	/// <summary>
	/// Indicates the packet is an unknown CAN Open packet.
	/// </summary>
	UnknownCanOpen = 150,
}
