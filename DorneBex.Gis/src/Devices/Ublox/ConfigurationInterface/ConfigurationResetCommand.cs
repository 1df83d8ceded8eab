using System;
using System.Collections.Generic;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.ConfigurationInterface;

/// <summary>
/// Resets the configuration database to the receiver's defaults.
/// </summary>
public class ConfigurationResetCommand : UbloxCommand
{
	/// <summary>
	/// Describes storage layers for configuration.
	/// </summary>
	[Flags]
	public enum LayerFlags : byte
	{
		/// <summary>
		/// No layers are specified, and no change is performed.
		/// </summary>
		None = 0,
		/// <summary>
		/// The Battery-Backed RAM layer is affected by this command.
		/// </summary>
		BatteryBackedRam = 1 << 0,
		/// <summary>
		/// The flash layer is affected by this command.
		/// </summary>
		Flash = 1 << 1,
		/// <summary>
		/// All layers are affected by this command.
		/// </summary>
		All = BatteryBackedRam | Flash
	}
	/// <summary>
	/// Message ID for the CFG-CFG message (clear, save and load configurations).
	/// </summary>
	public const byte CfgCfgId = 0x09;

	/// <summary>
	/// Builds a new reset devices configuration command.
	/// </summary>
	/// <param name="logger">The logger.</param>
	public ConfigurationResetCommand(ILogger<ConfigurationResetCommand> logger) : base(0x06, CfgCfgId, CreatePayload(),
		logger)
	{
		CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
		// The reset may take longer than an ordinary command, so the wait for acknowledgement is
		// set to five seconds.
		Timeout = TimeSpan.FromMilliseconds(5000);
	}

	/// <summary>
	/// Creates the ubx payload holding the command's binary data.
	/// </summary>
	private static byte[] CreatePayload()
	{
		// All bits set in the clear and load masks apply the operation to every configuration
		// section, while a zero save mask saves nothing.
		uint clearMask = UInt32.MaxValue;
		uint saveMask = 0;
		uint loadMask = UInt32.MaxValue;
		List<byte> data = new List<byte>();
		data.AddRange(EndianAwareBitConverter.GetBytes(clearMask, Endianness.Little));
		data.AddRange(EndianAwareBitConverter.GetBytes(saveMask, Endianness.Little));
		data.AddRange(EndianAwareBitConverter.GetBytes(loadMask, Endianness.Little));
		// Both the battery-backed RAM and flash layers are selected, so the reset covers every stored layer.
		LayerFlags layerFlags = LayerFlags.All;
		byte reservedForLayers = (byte)layerFlags;
		data.Add(reservedForLayers);
		return data.ToArray();
	}
}
