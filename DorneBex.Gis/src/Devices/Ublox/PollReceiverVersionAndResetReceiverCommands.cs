using DorneBex.Gis.Devices.Ublox.ConfigurationInterface;
using DorneBex.Gis.Devices.Configurations;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.Gis.Devices.Ublox;

/// <summary>
/// Polls the receiver's version report and parses software version, hardware version and extension
/// strings, then derives the receiver model from the first extension that starts with "MOD".
/// </summary>
public class PollReceiverVersionCommand : UbloxCommand
{
    public const int MonVerMsgId = 0x04;

    public PollReceiverVersionCommand(ILogger<PollReceiverVersionCommand> logger) :
        base("MON-VER", 0x0A, MonVerMsgId, [], logger)
    {
        // The reply is matched on the command id, so the version payload itself serves as the
        // acknowledgement.
        CommandAcknowledgementReplyType = UbloxResponse.MatchedCommandId;
        Timeout = TimeSpan.FromMilliseconds(3000);
    }

    // This are the extention types found in this version
    public string[]? ExtentionData { get; set; }
    public string? HardwareVersion { get; set; }
    public UbloxReceiverType ReceiverType { get; set; } = UbloxReceiverType.Unknown;
    public string? SoftwareVersion { get; set; }

    /// <summary>
    /// Each byte becomes one char, and only trailing and leading NULs are trimmed, so padding
    /// inside a field is kept.
    /// </summary>
    private static string ExtractString(IEnumerable<byte> data, int startIndex, int length) =>
        new string(data.Skip(startIndex).Take(length).Select(c => (char)c).ToArray()).Trim('\0');

    private static UbloxReceiverType GetReceiverType(string[] extentionData)
    {
        // Only the first "MOD" entry counts; any later ones are ignored.
        var modules = extentionData.Where(n => n.StartsWith("MOD")).ToArray();
        if (!modules.Any())
        {
            return UbloxReceiverType.Unknown;
        }
        var module = modules.First();
        // Order matters: the first substring that matches wins, so a module text holding two of
        // these names resolves to the earlier one in this chain.
        if (module.Contains("M8N"))
        {
            return UbloxReceiverType.M8N;
        }
        else if (module.Contains("M8T"))
        {
            return UbloxReceiverType.M8T;
        }
        else if (module.Contains("F9P"))
        {
            return UbloxReceiverType.F9P;
        }
        else if (module.Contains("X20"))
        {
            return UbloxReceiverType.X20;
        }
        else if (module.Contains("F20"))
        {
            return UbloxReceiverType.F20;
        }
        return UbloxReceiverType.Unknown;
    }

    protected override bool OnPayloadReceived(List<byte>? receivedPayload)
    {
        // Layout: bytes 0-29 hold the software version, 30-39 the hardware version, and 40 onward
        // hold 30-byte extensions. A 130-byte payload, for example, gives (130 - 40) / 30 = 3
        // extensions.
        const int NumStringLength = 30;
        // The string is formatted in ASCII, numeric 0 terminated. Fixed
        // length fields filled with zeros. The hardware version is a fixed size
        // field of 10 bytes. Each extention is a fixed size field of 30 bytes,
        // with an unknown number of extentions.
        const int Swv = 0;
        const int Hwv = 30;
        const int Ext = 40;

        // Validate buffer exists and has minimum size
        if (receivedPayload is null || receivedPayload.Count < (Ext + NumStringLength))
        {
            return false;
        }
        // A trailing partial extension, such as 85 bytes (45 past the header), rejects the whole
        // payload rather than parsing part of it.
        if ((receivedPayload.Count - Ext) % NumStringLength != 0)
        {
            return false;
        }
        var numExtensions = (receivedPayload.Count - Ext) / NumStringLength;
        var softwareVersion = ExtractString(receivedPayload, Swv, NumStringLength);
        // Hardware version uses only 10 bytes, not the full 30-byte field
        const int HwvLength = 10;
        var hardwareVersion = ExtractString(receivedPayload, Hwv, HwvLength);

        var extentionData = new string[numExtensions];
        for (var i = 0; i < extentionData.Length; ++i)
        {
            extentionData[i] = ExtractString(receivedPayload, Ext + (NumStringLength * i), NumStringLength);
        }
        // Properties are assigned only after every field has parsed, so a rejected payload leaves
        // earlier values in place.
        SoftwareVersion = softwareVersion;
        HardwareVersion = hardwareVersion;
        ExtentionData = extentionData;

        // Calculate receiver type from module strings
        ReceiverType = GetReceiverType(extentionData);

        Logger?.LogInformation("Receiver type: {ReceiverType} SWVer: {SoftwareVersion} HWVer: {HardwareVersion}",
            ReceiverType, SoftwareVersion, HardwareVersion);

        return true;
    }
}

/// <summary>
/// Sends a restart request. The receiver sends no reply, so the command does not wait for one.
/// </summary>
public class ResetReceiverCommand : UbloxCommand
{
    public const byte CfgRstId = 0x04;

    /// <summary>
    /// Restart type
    /// 0x0000 | Hotstart
    /// 0x0001 | Warmstart
    /// 0xFFFF | Coldstart
    /// </summary>
    public enum StartType : ushort
    {
        HotStart = 0x0000,
        WarmStart = 0x0001,
        ColdStart = 0xFFFF
    }

    /// <summary>
    /// Reset Type
    /// 0x00 | Hardware reset (Watchdog) Immediate (Not supported in protocol versions less than 18.00)
    /// 0x01 | Controlled Software reset
    /// 0x02 | Controlled Software reset (GNSS only)
    /// 0x04 | Hardware reset (Watchdog) after shutdown (Not supported in protocol versions less than 18.00)
    /// 0x08 | Controlled GNSS stop
    /// 0x09 | Controlled GNSS start
    /// </summary>
    public enum ResetType : byte
    {
        HardwareResetImmediate = 0x00,
        ControlledSoftwareReset = 0x01,
        ControlledSoftwareResetGnssOnly = 0x02,
        HardwareResetAfterShutdown = 0x04,
        ControlledGnssStop = 0x08,
        ControlledGnssStart = 0x09
    }

    public ResetReceiverCommand(StartType startType, ResetType resetType, ILogger<ResetReceiverCommand> logger) :
        base(0x06, CfgRstId,
            CreatePayload(startType, resetType), logger)
    {
        HasReply = false;
    }

    /// <summary>
    /// The payload is 4 bytes: the start type as a little-endian ushort, then the reset type, then
    /// a zero byte. For example, ColdStart with ControlledSoftwareReset gives FF FF 01 00.
    /// </summary>
    private static byte[] CreatePayload(StartType startType, ResetType resetType)
    {
        var data = new List<byte>();
        data.AddRange(Core.EndianAwareBitConverter.GetBytes((ushort)startType, Endianness.LittleEndian));
        data.Add((byte)resetType);
        data.Add(0x00);

        return data.ToArray();
    }
}
