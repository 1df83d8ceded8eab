using System.Linq.Expressions;
using DotNext.Diagnostics;
using DorneBex.Core;
using static ELBELIA.Devices.CanOpen;

namespace ELBELIA.Devices
{
	/// <summary>
	///     Represents a can frame. This is an abstract base CanFrame that source classes such as IsoCanFrame inherit from.
	/// </summary>
	public abstract partial class CanFrame : IEquatable<CanFrame>
	{
		/// <summary>
		/// Create a CAN frame with a packet -  can either be a standard ISO 11783 or a CAN Open frame
		/// </summary>
		/// <param name="rawPacket">The can frame packet that includes the start of frame indicator and the frame itself</param>
		protected CanFrame(byte[] rawPacket)
		{
			RawPacket = rawPacket;

			// Fourteen bytes is the shortest packet accepted here; shorter or null packets are
			// invalid and EscapedPacket stays null, so Data, DataLength and CRC fall back to empty
			// or zero.
			if (RawPacket == null || RawPacket.Length < 14)
			{
				IsValid = false;
				return;
			}

			// STX and ETX share the value 0x1E, so this only checks that the packet opens with the
			// frame delimiter.
			if (RawPacket[0] != Stx)
			{
				IsValid = false;
				return;
			}

			IsValid = ValidatePacket();
		}

		/// <summary>
		/// The CRC or checksum provided with the frame
		/// </summary>
		public ushort CRC
		{
			get
			{
				if (EscapedPacket == null || EscapedPacket.Length < CrcLength)
					return 0;

				// The CRC is taken from the last two unescaped bytes as little-endian, even though
				// validation also accepts a big-endian CRC.
				return EndianAwareBitConverter.ToUInt16(
					EscapedPacket,
					EscapedPacket.Length - CrcLength,
					Endianness.Little);
			}
		}

		/// <summary>
		/// The data payload of the frame
		/// </summary>
		public byte[] Data
		{
			get
			{
				// Payload starts at offset 6 of the unescaped packet, after the header bytes and
				// the length byte at offset 5.
				if (EscapedPacket == null || EscapedPacket.Length < 6)
					return Array.Empty<byte>();

				int packetDataLength = Math.Max(0, EscapedPacket.Length - 6 - CrcLength);
				// Clamping to the bytes actually present keeps SubArray in range when a frame
				// declares more data than it carries.
				int dataLenth = Math.Min(DataLength, packetDataLength);
				return EscapedPacket.SubArray(6, dataLenth);
			}
		}

		/// <summary>
		/// The length of the data. If the frame is a CAN open frame, this is indicated and can exceed the data bytes.
		/// The ISO frame uses only the actual packet length.
		/// </summary>
		public int DataLength
		{
			get
			{
				if (EscapedPacket == null || EscapedPacket.Length < 6)
					return 0;

				byte dataLength = EscapedPacket[5];
				// Declared lengths above 8 are capped at 8, the largest classic CAN payload.
				return dataLength <= 8 ? dataLength : 8;
			}
		}

		/// <summary>
		/// True if the can frame packet's data was truncated, i.e. the length of the packet is lower
		/// than the amount specified by the frame. This is common for CAN open frames.
		/// </summary>
		public bool HasDataTruncation =>
			EscapedPacket != null && EscapedPacket.Length >= 6 && EscapedPacket.Length - CrcLength < 6 + DataLength;

		/// <summary>
		/// True if the frame represents a CAN open packet
		/// </summary>
		public bool IsCanOpen => IsCanOpenPacket(RawPacket);

		/// <summary>
		/// True if the frame is a valid packet
		/// </summary>
		public virtual bool IsValid { get; }

		/// <summary>
		/// The raw packet as a string of hexadecimal bytes. Separated by '-'.
		/// </summary>
		public string StringPacket => _stringPacket ??= BitConverter.ToString(RawPacket);

		/// <summary>
		/// The type of packet. PacketType specifies the function e.g. SM request/response, PDO, HMI request/notification etc.
		/// </summary>
		public abstract PacketType PacketType { get; }

		/// <summary>
		/// The packet after the escape characters have been removed
		/// </summary>
		protected byte[] EscapedPacket { get; private set; }

		/// <summary>
		/// The packet with the original escape characters included
		/// </summary>
		protected byte[] RawPacket { get; }

		/// <summary>
		/// The address of the entity receiving the frame
		/// </summary>
		public abstract byte Receiver { get; }

		/// <summary>
		/// The address of the entity sending the frame
		/// </summary>
		public abstract byte Sender { get; }

		/// <summary>
		/// Convert the frame into the CAN data it carries
		/// </summary>
		/// <returns>The CAN data represented by the frame</returns>
		public abstract CanData ToCanData();

		/// <summary>
		/// Checks that the two frames hold the same raw packet.
		/// </summary>
		/// <param name="other">The frame with which to check equality</param>
		/// <returns>True if the two frames represent equivalent packets</returns>
		public bool Equals(CanFrame other)
		{
			if (other == null)
				return false;

			if (ReferenceEquals(this, other))
				return true;

			if (other.RawPacket.Length != RawPacket.Length)
				return false;

			for (int i = 0; i < RawPacket.Length; i++)
			{
				if (RawPacket[i] != other.RawPacket[i])
					return false;
			}

			return true;
		}

		/// <summary>
		/// Create a CanFrame from the provided can packet
		/// </summary>
		/// <param name="canPacket">The single can packet that should contain the CAN frame</param>
		/// <returns>A CanOpen frame if CanOpen packet, otherwise an ISO CAN frame. Please check IsValid property for validity.</returns>
		public static CanFrame Create(ReadOnlySpan<byte> canPacket)
		{
			// The span is copied because the frame keeps the array for its whole life.
			byte[] packet = canPacket.ToArray();

			if (IsCanOpenPacket(packet))
			{
				return new CanOpenFrame(packet);
			}

			return new IsoCanFrame(packet);
		}

		/// <summary>
		/// Create a CanFrame from the provided can packet
		/// </summary>
		/// <param name="canPacket">The single can packet that should contain the CAN frame</param>
		/// <returns>A CanOpen frame if CanOpen packet, otherwise an ISO CAN frame. Please check IsValid property for validity.</returns>
		public static CanFrame Create(byte[] canPacket)
		{
			if (IsCanOpenPacket(canPacket))
			{
				return new CanOpenFrame(canPacket);
			}

			return new IsoCanFrame(canPacket);
		}

		/// <summary>
		/// Create a list of can frames to represent data completely (i.e. block operations
		/// that span multiple frames). If the data cannot be represented by multiple frames
		/// (i.e. not an SDO) the result will be a single frame.
		/// </summary>
		/// <param name="data">The data which is being transmitted</param>
		/// <returns>An array of CanFrame</returns>
		public static CanFrame[] CreateDataFrames(CanData data)
		{
			if (!data.IsCanOpen)
				return IsoCanFrame.CreateIsoDataFrames(data);

			return CanOpenFrame.CreateCanOpenFrames(data);
		}

		public static bool IsCanOpenPacket(byte[] canPacket)
		{
			// A CANopen packet is told apart by length of at least 16 and a zero second byte; a
			// null packet throws here rather than returning false.
			if (canPacket.Length >= EscapedFrameSize && canPacket[1] == 0)
			{
				// Packet must contain a non-zero identifier
				int id = EndianAwareBitConverter.ToUInt16(canPacket, 3, Endianness.Little) >> 3;
				if (id > 0)
					return true;
			}

			return false;
		}

		public static bool operator ==(CanFrame left, CanFrame right)
		{
			return Equals(left, right);
		}

		public static bool operator !=(CanFrame left, CanFrame right)
		{
			return !Equals(left, right);
		}

		protected static IEnumerable<byte> EscapeData(IEnumerable<byte> dataBytes)
		{
			return dataBytes.SelectMany(EscapeDataByte);
		}

		/// <summary>
		///     Escapes a given byte if it needs escaping
		/// </summary>
		/// <param name="dataByte">The character ot escape if ness</param>
		/// <returns>The collection of bytes representing the escaped(if necessary) character</returns>
		protected static IEnumerable<byte> EscapeDataByte(byte dataByte)
		{
			// Only ESC and the shared STX/ETX value need escaping; each is sent as ESC followed by
			// the byte itself.
			bool shouldEscapeByte = dataByte == EscFlag || dataByte == Etx;
			if (shouldEscapeByte) return new byte[] { EscFlag, dataByte };
			return new[] { dataByte };
		}

		/// <summary>
		///     Generates the CRC bytes to be attached once a packet is ready to be transmitted.
		///     This should be the last method called on a packet before transmission (if ever).
		/// </summary>
		protected static IEnumerable<byte> GenerateCrc(IList<byte> packet)
		{
			ushort crc = 0;
			int start = 0;

			// The leading STX is left out of the CRC.
			if (packet[0] == Etx) start = 1;

			int end = packet.Count;
			// A trailing unescaped ETX is dropped along with the two bytes before it; a preceding
			// ESC means that 0x1E is data, not the terminator.
			if (packet[end - 1] == Etx && packet[end - 2] != EscFlag) end -= 3;

			// The CRC does not include the STX
			for (int i = start; i < end; i++)
			{
				crc = CalculateCRC(crc, packet[i]);
			}

			// Feeding two zero bytes flushes the 16-bit register so the result is the complete
			// remainder of the data.
			crc = CalculateCRC(crc, 0);
			crc = CalculateCRC(crc, 0);

			// The CRC bytes are escaped too, so the terminator value can never appear unescaped
			// before the ETX.
			var crcBytes = EndianAwareBitConverter.GetBytes(crc, Endianness.Little);
			var escapedCrcBytes = new List<byte>();
			foreach (var crcByte in crcBytes)
			{
				escapedCrcBytes.AddRange(EscapeDataByte(crcByte));
			}

			return escapedCrcBytes.ToArray();
		}

		/// <summary>
		///     Calculates the CRC for a given byte and the given crc.
		/// </summary>
		/// <param name="crc">The crc so far.</param>
		/// <param name="ch">The byte for which to calculate the CRC.</param>
		/// <returns>The new CRC value</returns>
		private static ushort CalculateCRC(ushort crc, byte ch)
		{
			// The running CRC sits in bits 8 to 23 with the new byte below it; each shift that
			// carries into bit 24 XORs in the 0x8005 polynomial aligned to that position.
			uint today = ((uint)crc << 8) | ch;
			for (int i = 0; i < 8; i++)
			{
				today <<= 1;
				if ((today & (1 << 24)) != 0) today ^= 0x800500;
			}

			return (ushort)(today >> 8);
		}

		private string _stringPacket;
		
		private readonly Timestamp _timer = new();

		/// <summary>
		/// Gets the time since the frame was created.
		/// </summary>
		public TimeSpan Elapsed => _timer.Elapsed;

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((CanFrame)obj);
		}

		public override int GetHashCode()
		{
			// Hashing uses the packet contents, matching Equals.
			if (RawPacket == null)
				return 0;
			var hash = new HashCode();
			foreach (byte packetByte in RawPacket)
				hash.Add(packetByte);
			return hash.ToHashCode();
		}

		/// <summary>
		///     Gets the packet wrapped with headers and footers.
		/// </summary>
		public byte[] ToPacket()
		{
			return RawPacket;
		}

		/// <summary>
		/// Get a string description of the packet
		/// </summary>
		/// <returns>A convenient string representing the packet</returns>
		public override string ToString()
		{
			string actualData = BitConverter.ToString(Data);
			if (HasDataTruncation)
			{
				actualData += " [TRUNCATED]"; 
			}
			
			var result = $"[{StringPacket}] ({actualData}) TX:{Sender:X2} RX:{Receiver:X2}";
			if (Elapsed.TotalMilliseconds > 1)
				result += $" Age: {Elapsed.TotalMilliseconds:N0} ms";
			return result;
		}

		/// <summary>
		///     Gets a value indicating if the packet is valid.
		/// </summary>
		/// <returns><c>true</c> if the instance is validly formed, <c>false</c> otherwise.</returns>
		protected bool ValidatePacket()
		{
			bool stxFound = false, etxFound = false, escFound = false;
			var escapedPacket = new List<byte>();

			ushort crc = 0, byteCrc = 0;
			var byteCrcs = new List<ushort>();
			int packetLength = 0;

			//This for-loop over the packet should:

			//	1. Remove the appropriate Escape characters from the stream
			//	2. Find out whether the packet begins and ends with the STX, and ETX characters respectively
			//		Ignore any other STX, and ETX characters seen.
			for (int i = 0; i < RawPacket.Length; i++)
			{
				byte packetByte = RawPacket[i];
				// Index 0 is the STX and is skipped; escape prefixes are fed in too because the CRC
				// runs over the raw bytes. The CRC so far is kept for each unescaped byte, from before
				// its escape prefix, so the hash can end where the CRC bytes begin.
				if (!escFound) byteCrc = crc;
				if (i > 0)
				{
					crc = CalculateCRC(crc, packetByte);
				}

				//If the packet carries escape bytes in the wrong place; we can assume it's a corrupt packet and return invalid
				if (escFound && packetByte != Etx && packetByte != EscFlag)
				{
					return false;
				}

				//If the byte is an escaped STX/ETX or escape byte, we keep it as data and keep going.
				bool shouldIgnoreByte = escFound && (packetByte == EscFlag || packetByte == Etx);
				if (shouldIgnoreByte)
				{
					escFound = false;
					escapedPacket.Add(packetByte);
					byteCrcs.Add(byteCrc);
					packetLength++;
				}
				else if (!escFound && packetByte == Etx)
				{
					//if the byte is an STX, i.e. not escaped. Note that we ignore any other STX or ETX that are after the first two.
					if (!stxFound)
						stxFound = true;
					else if (!etxFound)
						etxFound = true;
				}
				else if (!escFound && packetByte == EscFlag)
				{
					escFound = true;
				}
				else
				{
					escapedPacket.Add(packetByte);
					byteCrcs.Add(byteCrc);
					packetLength++;
				}
			}

			// The CRC does not apply to itself or anything after it, so the hash is taken from before
			// the last two unescaped bytes, the ones compared below.
			crc = byteCrcs[packetLength - CrcLength];

			// The same two zero bytes as in GenerateCrc complete the remainder before comparing.
			crc = CalculateCRC(crc, 0);
			crc = CalculateCRC(crc, 0);

			EscapedPacket = escapedPacket.ToArray();
			
			// Try LittleEndian first, then BigEndian
			ushort calculatedCrc = EndianAwareBitConverter.ToUInt16(
				EscapedPacket,
				EscapedPacket.Length - CrcLength,
				Endianness.Little);
			
			if (crc == calculatedCrc)
				return true;
			// Either byte order of the stored CRC is accepted.
			calculatedCrc = EndianAwareBitConverter.ToUInt16(
				EscapedPacket,
				EscapedPacket.Length - CrcLength,
				Endianness.Big);
			if (crc == calculatedCrc)
				return true;

			return false;
		}

		/// <summary>
		/// The length of the CRC in bytes.
		/// </summary>
		public const int CrcLength = 2;

		/// <summary>
		/// The value used to indicate the data has no data (255)
		/// </summary>
		public const int EmptyData = 0xFF;

		/// <summary>
		/// The length of the escaped byte pair.
		/// </summary>
		public const int EscapedFrameSize = 16;

		/// <summary>
		/// The value of the escape flag.
		/// </summary>
		public const int EscFlag = 0x1B;

		/// <summary>
		/// The value of the EOT byte (ETX), and the STX byte i.e. identifying the start and end of the packet
		/// </summary>
		public const int Etx = 30;

		/// <summary>
		/// The value of the format flag (1) specifying the standard MCAN format
		/// </summary>
		public const int FrameFormat = 0x80;

		/// <summary>
		/// The Value of the host address
		/// </summary>
		public const int HostAddress = 0x00;

		/// <summary>
		/// The Value of the TRR - Transmit request indicator (1)
		/// </summary>
		public const int RTR = 0x40;

		/// <summary>
		/// The length of a single data packet without overlapping
		/// </summary>
		public const int SinglePacketDataSize = 8;

		/// <summary>
		/// The value of the STX byte (same value as ETX)
		/// </summary>
		public const int Stx = 0x1E;
	}
}
