/*
 * Polls the CFG-NAV5 navigation engine settings with an empty body. It decodes only the fields
 * whose bit is set in the reply's leading mask.
 */
using System;
using System.Collections.Generic;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

public class PollNavigationEngineSettingsCommand : ConfigureUbloxCommand
{
    public const byte CfgNav5 = 0x24;

    public PollNavigationEngineSettingsCommand(ILogger<PollNavigationEngineSettingsCommand> logger)
        : base(CfgNav5, Array.Empty<byte>(), logger, "POLL-NAV5")
    {
        CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
    }

    public UbloxPlatform? DynModel { get; set; }
    public PositionFixingMode? FixMode { get; set; }
    public sbyte? MinElevation { get; set; }
    public ushort? StaticHoldDistance { get; private set; }
    public byte? StaticHoldThreshold { get; private set; }

    /// <summary>
    /// Fields are filled only for set mask bits. They are never cleared, so a value from an earlier
    /// reply survives when a later reply's mask omits it.
    /// </summary>
    protected override bool OnPayloadReceived(List<byte> receivedPayload)
    {
        // The reply must be at least 36 bytes, because offsets up to 29 are read. Shorter replies
        // return false and leave all properties untouched.
        if (receivedPayload.Count < 36)
            return false;
        // The mask is the first two bytes, read little-endian. For example, bytes 05 00 give
        // 0x0005.
        var bitField = (Nav5Bitfield) EndianAwareBitConverter
            .ToUInt16(receivedPayload.ToArray(), 0, Endianness.Little);
        // This iterates every defined Nav5Bitfield value. HasFlag is true for a zero-valued
        // member, and any member without a case here reaches the default branch and throws.
        foreach (Nav5Bitfield field in Enum.GetValues(typeof(Nav5Bitfield)))
        {
            if (!bitField.HasFlag(field))
                continue;
            switch (field)
            {
                // These flags are recognised but their fields are not decoded.
                case Nav5Bitfield.DrLim:
                    break;
                case Nav5Bitfield.PosMask:
                    break;
                case Nav5Bitfield.TimeMask:
                    break;
                case Nav5Bitfield.DgpsMask:
                    break;
                case Nav5Bitfield.CnoThreshold:
                    break;
                case Nav5Bitfield.Utc:
                    break;
                case Nav5Bitfield.DynModel:
                    DynModel = (UbloxPlatform) receivedPayload[2];
                    break;
                case Nav5Bitfield.MinEl:
                    // Convert.ToSByte throws OverflowException for bytes above 127.
                    MinElevation = Convert.ToSByte(receivedPayload[12]);
                    break;
                case Nav5Bitfield.PosFixMode:
                    FixMode = (PositionFixingMode) receivedPayload[3];
                    break;
                case Nav5Bitfield.StaticHoldMask:
                    StaticHoldThreshold = receivedPayload[22];
                    // The distance is a little-endian UInt16 at offsets 28 and 29, while the
                    // threshold is the single byte at 22.
                    StaticHoldDistance =
                        EndianAwareBitConverter.ToUInt16(receivedPayload.ToArray(), 28, Endianness.Little);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        return true;
    }
}
