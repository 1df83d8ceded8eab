/*
 * Builds the port-configuration command by packing the settings into a little-endian payload. The
 * order is port id, reserved byte, txReady, mode, baud rate, and the input and output protocol
 * masks. Four trailing zero bytes follow, for 20 bytes in all.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class SetPortConfigCommand : ConfigureUbloxCommand
{
	public SetPortConfigCommand(byte portId, short txReady, int? mode, int baudRate, InProtoMask inMask, OutPortProtoMask mask, ILogger<SetPortConfigCommand> logger)
		: base(0x00, CreatePayload(portId, txReady, mode, baudRate, inMask, mask), logger, "CFG-PRT")
	{
	}

	private static byte[] CreatePayload(byte portId, short txReady, int? mode, int baudRate, InProtoMask inMask, OutPortProtoMask mask)
	{
		var result = new List<byte>();

		result.Add(portId); // port id
		result.Add(0); // reserved1
		result.AddRange(EndianAwareBitConverter.GetBytes(txReady, Endianness.LittleEndian)); // txReady

		// A missing mode writes a fixed four-byte value, while a given mode is written as four
		// little-endian bytes, so both branches keep the later fields at the same offsets.
		if (mode.HasValue == false)
		{
			result.Add(0b11010000);
			result.Add(0b00001000);
			result.Add(0b00); // Reserved0
			result.Add(0b00); // Reserved0
		}
		else
		{
			result.AddRange(EndianAwareBitConverter.GetBytes(mode.Value, Endianness.LittleEndian)); // mode
		}

		result.AddRange(EndianAwareBitConverter.GetBytes(baudRate, Endianness.LittleEndian)); // baud rate
		// Each mask is cast to short and written as two bytes.
		result.AddRange(EndianAwareBitConverter.GetBytes((short)inMask, Endianness.LittleEndian)); // inProtoMask
		result.AddRange(EndianAwareBitConverter.GetBytes((short)mask, Endianness.LittleEndian)); // outProtoMask
		result.Add(0); // flags
		result.Add(0); // reserved4
		result.Add(0); // reserved4
		result.Add(0); // reserved4
		return result.ToArray();
	}
}
