/*
 * Maps CAN open packet types to facts used when framing and reading them: how many data bytes each
 * type allows, a display name, which types are unsolicited or expect a reply, and which packet
 * type an RPDO or TPDO number from 1 to 4 selects. The switch-based lookups throw on any type or
 * index they have no case for, such as UnknownCanOpen or index 0.
 */
using System.ComponentModel;

namespace ELBELIA.Devices
{
	internal static class CanOpen
	{
		/// <summary>
		/// SDO types allow 4 data bytes because command specifier, index and sub-index fill the
		/// other 4 of the 8. ToCanOpenFrame uses this as its limit, so an SDO with 5 data bytes is
		/// rejected there.
		/// </summary>
		public static int GetPacketDataLength(PacketType type)
		{
			switch (type)
			{
				case PacketType.SdoResponse:
				case PacketType.SdoRequest:
					return 4;

				case PacketType.Nmt:
				case PacketType.Tpdo1:
				case PacketType.Tpdo2:
				case PacketType.Tpdo3:
				case PacketType.Tpdo4:
				case PacketType.Rpdo1:
				case PacketType.Rpdo2:
				case PacketType.Rpdo3:
				case PacketType.Rpdo4:
				case PacketType.ErrorPdo:
					return 8;

				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}

		/// <summary>
		/// TPDO names drop the T, so Tpdo1 reads as Pdo1 while Rpdo1 keeps its prefix, and ErrorPdo
		/// reads as Error.
		/// </summary>
		[Localizable(false)]
		public static string GetPacketTypeName(PacketType type)
		{
			string typeDesc;
			switch (type)
			{
				case PacketType.Nmt:
					typeDesc = "Nmt";
					break;
				case PacketType.SdoResponse:
					typeDesc = "SdoResponse";
					break;
				case PacketType.SdoRequest:
					typeDesc = "SdoRequest";
					break;
				case PacketType.Tpdo1:
					typeDesc = "Pdo1";
					break;
				case PacketType.Tpdo2:
					typeDesc = "Pdo2";
					break;
				case PacketType.Tpdo3:
					typeDesc = "Pdo3";
					break;
				case PacketType.Tpdo4:
					typeDesc = "Pdo4";
					break;
				case PacketType.Rpdo1:
					typeDesc = "Rpdo1";
					break;
				case PacketType.Rpdo2:
					typeDesc = "Rpdo2";
					break;
				case PacketType.Rpdo3:
					typeDesc = "Rpdo3";
					break;
				case PacketType.Rpdo4:
					typeDesc = "Rpdo4";
					break;
				case PacketType.ErrorPdo:
					typeDesc = "Error";
					break;
				default:
					throw new ArgumentException("Unknown packet type.");
			}

			return typeDesc;
		}

		/// <summary>
		/// Only 1 to 4 are accepted, so the index is one-based and 0 throws.
		/// </summary>
		public static PacketType GetRpdoPacketTypeFromIndex(byte index)
		{
			PacketType packetType;
			switch (index)
			{
				case 1:
					packetType = PacketType.Rpdo1;
					break;

				case 2:
					packetType = PacketType.Rpdo2;
					break;

				case 3:
					packetType = PacketType.Rpdo3;
					break;

				case 4:
					packetType = PacketType.Rpdo4;
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(index));
			}

			return packetType;
		}

		public static PacketType GetTpdoPacketTypeFromIndex(byte index)
		{
			PacketType packetType;
			switch (index)
			{
				case 1:
					packetType = PacketType.Tpdo1;
					break;

				case 2:
					packetType = PacketType.Tpdo2;
					break;

				case 3:
					packetType = PacketType.Tpdo3;
					break;

				case 4:
					packetType = PacketType.Tpdo4;
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(index));
			}

			return packetType;
		}

		/// <summary>
		/// Every type except SdoResponse counts as unsolicited, including UnknownCanOpen.
		/// </summary>
		public static bool IsPacketTypeUnsolicited(PacketType type)
		{
			return type != PacketType.SdoResponse;
		}

		public static bool IsSdoPacketType(PacketType type)
		{
			return type is PacketType.SdoRequest or PacketType.SdoResponse;
		}

		public static bool PacketTypeHasReply(PacketType type)
		{
			return type == PacketType.SdoRequest;
		}
	}
}
