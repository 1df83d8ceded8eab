/*
 * Parses and builds CAN open frames on top of the CanFrame packet format. Parsing reads the
 * identifier from the unescaped packet and splits it into a function code and a node id. The
 * function code then fixes the packet type and whether the node id is the sender or the receiver.
 * ToCanOpenFrame goes the other way: it turns CanData into a raw packet with STX, header, escaped
 * identifier, flags, length, padded data, CRC and ETX, then parses that packet back through the
 * constructor. ToCanData turns a parsed frame back into CanData and splits out the SDO command,
 * index and sub-index.
 */
using DorneBex.Core;

namespace ELBELIA.Devices
{
	public class CanOpenFrame : CanFrame
	{
		/// <summary>
		/// Byte.MaxValue for both means no override, so sender and receiver come only from the
		/// identifier.
		/// </summary>
		public CanOpenFrame(byte[] rawPacket)
			: this(rawPacket, Byte.MaxValue, Byte.MaxValue)
		{
		}

		public CanOpenFrame(byte[] rawPacket, byte sender, byte receiver)
			: base(rawPacket)
		{
			// Unescaped bytes 2 and 3 hold the identifier shifted left by 3, little-endian; bytes
			// 08 30 give 0x3008 >> 3 = 0x601.
			Id = EndianAwareBitConverter.ToUInt16(EscapedPacket, 2, Endianness.Little) >> 3;
			// Flags are read from unescaped offset 4, so an escaped identifier byte does not move them.
			byte flags = EscapedPacket[4];
			IsRemoteTransmissionRequest = (flags & RTR) != 0;

			// Clearing the low 7 bits leaves the function code and the remainder is the node id,
			// so 0x601 gives function code 0x600 (SdoRequest) and node 1, which becomes the
			// Receiver.
			FunctionCode = Id & ~0x7F;
			_nodeId  = (byte)(Id - FunctionCode);
			// Requests and RPDOs are addressed to the node, so its id is the receiver; the other
			// known types come from the node, so its id is the sender. An unknown function code
			// leaves both at 0.
			switch (FunctionCode)
			{
				case NmtMessageBase:
					PacketType = PacketType.Nmt;
					Sender = _nodeId;
					break;
				case SdoRequestBase:
					PacketType = PacketType.SdoRequest;
					Receiver = _nodeId;
					break;
				case SdoResponseBase:
					PacketType = PacketType.SdoResponse;
					Sender = _nodeId;
					break;
				case Tpdo1Base:
					PacketType = PacketType.Tpdo1;
					Sender = _nodeId;
					break;
				case Tpdo2Base:
					PacketType = PacketType.Tpdo2;
					Sender = _nodeId;
					break;
				case Tpdo3Base:
					PacketType = PacketType.Tpdo3;
					Sender = _nodeId;
					break;
				case Tpdo4Base:
					PacketType = PacketType.Tpdo4;
					Sender = _nodeId;
					break;
				case Rpdo1Base:
					PacketType = PacketType.Rpdo1;
					Receiver = _nodeId;
					break;
				case Rpdo2Base:
					PacketType = PacketType.Rpdo2;
					Receiver = _nodeId;
					break;
				case Rpdo3Base:
					PacketType = PacketType.Rpdo3;
					Receiver = _nodeId;
					break;
				case Rpdo4Base:
					PacketType = PacketType.Rpdo4;
					Receiver = _nodeId;
					break;
				case ErrorPdoBase:
					PacketType = PacketType.ErrorPdo;
					Sender = _nodeId;
					break;
				default:
					PacketType = PacketType.UnknownCanOpen;
					break;
			}

			// Override the node id if a sender or receiver was specified
			if (sender != Byte.MaxValue)
				Sender = sender;
			if (receiver != Byte.MaxValue)
				Receiver = receiver;
		}

		public int FunctionCode { get; }
		public int Id { get; }
		/// <summary>
		/// Set from the flags byte when parsing, then set again from the CanData by ToCanOpenFrame.
		/// </summary>
		public bool IsRemoteTransmissionRequest { get; private set; }

		public int NodeId => _nodeId;

		public override PacketType PacketType { get; }

		public override byte Receiver { get; }

		public override byte Sender { get; }

		/// <summary>
		/// Always returns a single frame; data longer than the type allows throws in ToCanOpenFrame
		/// instead of being split.
		/// </summary>
		public static CanFrame[] CreateCanOpenFrames(CanData data)
		{
			if (!data.IsCanOpen)
				throw new InvalidOperationException("CanData must be CANOpen data");

			var canFrame = ToCanOpenFrame(data);
			return new CanFrame[] { canFrame };
		}

		public static CanOpenFrame ToCanOpenFrame(CanData data)
		{
			// Node ID + one of these base numbers is the address (i.e. ID) of the message
			int maxDataLength = CanOpen.GetPacketDataLength(data.PacketType);
			// Null data counts as none and passes; SDO data of 5 bytes throws here because SDO
			// types allow 4.
			if (data.Data != null && data.Data.Length > maxDataLength)
				throw new NotSupportedException("CAN open block transfers are not yet supported");

			// node id + base (number is the message id after the function code is shifted left once (to remove the rtr bit)
			short frameId;

			// The length of just the data as provided in the packet
			byte dataLength;
			switch (data.PacketType)
			{
				case PacketType.Nmt:
					// NMT uses the sender, or the receiver when the sender is 0; a null payload
					// still declares a length of 1.
					frameId = (short)(NmtMessageBase + (data.Sender == 0 ? data.Receiver : data.Sender));
					dataLength = data.Data != null ? (byte)data.Data.Length : (byte)1;
					break;

				case PacketType.SdoRequest:
					frameId = (short)(SdoRequestBase + data.Receiver);
					// SDO frames always declare 8 bytes: 4 for command, index and sub-index plus
					// up to 4 data bytes, with padding added below.
					dataLength = 8;
					break;

				case PacketType.SdoResponse:
					frameId = (short)(SdoResponseBase + data.Sender);
					dataLength = 8;
					break;

				case PacketType.Tpdo1:
				case PacketType.Tpdo2:
				case PacketType.Tpdo3:
				case PacketType.Tpdo4:
					frameId = (short)GetPdoIdBase(data.PacketType);
					frameId += data.Sender;
					// PDO length is the payload length, or 0 with no payload, although the data
					// field is still padded to 8 bytes below.
					dataLength = (byte)(data.Data?.Length ?? 0);
					break;

				case PacketType.Rpdo1:
				case PacketType.Rpdo2:
				case PacketType.Rpdo3:
				case PacketType.Rpdo4:
					frameId = (short)GetPdoIdBase(data.PacketType);
					frameId += data.Receiver;
					dataLength = (byte)(data.Data?.Length ?? 0);
					break;

				default:
					throw new InvalidOperationException("Invalid CANOpen packet type");
			}

			// The left shift by 3 mirrors the right shift used when parsing. Each identifier byte
			// is escaped because it may equal the escape or ETX value.
			var frameIdBytes = EndianAwareBitConverter.GetBytes((short)(frameId << 3), Endianness.Little);
			// The zero at index 1 is what IsCanOpenPacket checks to tell these packets from ISO
			// frames.
			var packetBytes = new List<byte> { Stx, 0, 0 };

			packetBytes.AddRange(EscapeData(frameIdBytes));

			// The frame format bit is always set, and RTR is added when the data requests it.
			var feErr = (byte)FrameFormat;
			if (data.IsRemoteTransmissionRequest)
				feErr |= (byte)RTR;
			packetBytes.Add(feErr);
			packetBytes.Add(dataLength);

			int actualDataLength = 0;

			if (CanOpen.IsSdoPacketType(data.PacketType))
			{
				// Command Specifer
				packetBytes.AddRange(EscapeDataByte((byte)data.CommandSpecifier));

				// Index
				byte[] indexBytes = EndianAwareBitConverter.GetBytes(data.Index, Endianness.Big);
				// The index is taken big-endian, the same order ToCanData reads it back in, and
				// each byte is escaped on its own.
				foreach (byte indexByte in indexBytes)
					packetBytes.AddRange(EscapeDataByte(indexByte));

				packetBytes.AddRange(EscapeDataByte(data.SubIndex));

				actualDataLength += 4; //4 Bytes used by the target message already: Command, Index(2x), SubIndex
			}

			if (data.Data != null)
			{
				packetBytes.AddRange(EscapeData(data.Data));
				// actualDataLength counts the SDO header and the payload, so the padding fills the
				// data field to 8; an SDO with 2 data bytes counts 4 + 2 and gets 2 zero bytes.
				actualDataLength += data.Data.Length;
			}

			//Pad out the remaining space with 0's.
			packetBytes.AddRange(Enumerable.Repeat((byte)0, 8 - actualDataLength));

			// The CRC covers the bytes built so far, skipping the leading STX, and is appended
			// escaped before the closing ETX.
			packetBytes.AddRange(GenerateCrc(packetBytes));
			packetBytes.Add(Etx);

			// The finished packet is parsed again, so identifier, type and validity are derived as
			// for a received frame; the given sender and receiver then override the node id unless
			// they are 255.
			return new CanOpenFrame(packetBytes.ToArray(), data.Sender, data.Receiver)
			{
				IsRemoteTransmissionRequest = data.IsRemoteTransmissionRequest
			};
		}

		/// <summary>
		/// Maps a PDO type to its identifier base, including ErrorPdo; any other type throws.
		/// </summary>
		private static int GetPdoIdBase(PacketType packetType)
		{
			int idBase;
			switch (packetType)
			{
				case PacketType.Tpdo1:
					idBase = Tpdo1Base;
					break;

				case PacketType.Tpdo2:
					idBase = Tpdo2Base;
					break;

				case PacketType.Tpdo3:
					idBase = Tpdo3Base;
					break;

				case PacketType.Tpdo4:
					idBase = Tpdo4Base;
					break;

				case PacketType.Rpdo1:
					idBase = Rpdo1Base;
					break;

				case PacketType.Rpdo2:
					idBase = Rpdo2Base;
					break;

				case PacketType.Rpdo3:
					idBase = Rpdo3Base;
					break;

				case PacketType.Rpdo4:
					idBase = Rpdo4Base;
					break;

				case PacketType.ErrorPdo:
					idBase = ErrorPdoBase;
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(packetType), packetType, null);
			}

			return idBase;
		}

		public override CanData ToCanData()
		{
			// SDO data splits into the command specifier at byte 0, a big-endian index at bytes 1
			// to 2, the sub-index at byte 3 and the rest as payload; 40 10 00 01 00 00 00 00 gives
			// index 0x1000, sub-index 1 and four payload bytes.
			if (PacketType is PacketType.SdoResponse or PacketType.SdoRequest)
			{
				return new CanData
					(
					 (CanOpenSdoCommandSpecifiers)Data[0],
					 EndianAwareBitConverter.ToInt16(Data, 1, Endianness.Big),
					 Data[3],
					 Sender,
					 Receiver,
					 Data.SubArray(4, Data.Length - 4),
					 PacketType
					)
				{
					// Subtracting the frame's age from now gives roughly when the frame was
					// created.
					Timestamp = DateTime.Now.Subtract(Elapsed)
				};
			}

			// NMT and TPDO1 pass 0 where the other types pass their first data byte.
			if (PacketType is PacketType.Nmt or PacketType.Tpdo1)
			{
				return new CanData(0, Sender, Receiver, Data, PacketType)
						   { Timestamp = DateTime.Now.Subtract(Elapsed) };
			}

			// Only the empty-data result below carries the RTR flag.
			if (Data.Length > 0)
				return new CanData(Data[0], Sender, Receiver, Data, PacketType) { Timestamp = DateTime.Now.Subtract(Elapsed) };
			return new CanData(0, Sender, Receiver, Data, PacketType)
				   {
					   IsRemoteTransmissionRequest = IsRemoteTransmissionRequest,
					   Timestamp = DateTime.Now.Subtract(Elapsed)
				   };
		}

		public override string ToString()
		{
			string actualData = BitConverter.ToString(Data);
			if (HasDataTruncation)
			{
				actualData += " [TRUNCATED]"; 
			}
			// Unlike the base format, this adds the identifier and puts the raw packet last.
			var result = $"({actualData}) ID:{Id:X3} TX:{Sender:X2} RX:{Receiver:X2} [{StringPacket}]";
			if (Elapsed.TotalMilliseconds > 1)
				result += $" Age: {Elapsed.TotalMilliseconds:N0} ms";
			return result;
		}

		// Based upon http://socialledge.com/sjsu/index.php?title=AN_102_-_CANopen#Predefined_Connection_Set_as_per_CIA_DS301 but reversed
		// FYI this is CAN 2.0b = extended CAN frame (i.e. not standard CAN 11 bit IDs).
		// See https://en.wikipedia.org/wiki/CANopen#Layer_setting_services_(LSS)_and_protocol
		private readonly byte _nodeId;

		/// <summary>
		/// Identifier bases per function code; the node id is added in the low 7 bits, so Tpdo1Base
		/// 0x180 with node 5 gives 0x185.
		/// </summary>
		public const int ErrorPdoBase = 0x080;
		public const int NmtMessageBase = 0x700;
		public const int Rpdo1Base = 0x200;
		public const int Rpdo2Base = 0x300;
		public const int Rpdo3Base = 0x400;
		public const int Rpdo4Base = 0x500;
		public const int SdoRequestBase = 0x600;
		public const int SdoResponseBase = 0x580;
		public const int Tpdo1Base = 0x180;
		public const int Tpdo2Base = 0x280;
		public const int Tpdo3Base = 0x380;
		public const int Tpdo4Base = 0x480;
		public const int NorvatecEmptyData = 0;
	}
}
