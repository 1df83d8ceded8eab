/*
 * Builds the 36-byte CFG-NAV5 payload that configures the navigation engine of a legacy u-blox
 * receiver, with one nullable property per setting. Each property setter stores the value in a
 * backing field and writes its bytes at a fixed offset through GetPayload and UpdatePayload. It
 * then sets or clears a flag in Mask, which occupies the first two payload bytes. The constructors
 * start from an all-zero payload and pass each argument through these setters, so only the
 * settings that were supplied end up written and flagged.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.Legacy;

/// <summary>
/// Configures the navigation engine on UBlox devices.
/// Legacy UBlox protocol: 6M, 7, 8, 9 ONLY!!
/// </summary>
public class NavigationEngineSettingsCommand : ConfigureUbloxCommand
{
    /// <summary>
    /// Backing fields hold the last value given to each property; null means not configured. Every
    /// setter compares against its field first, so assigning the same value again leaves both the
    /// payload and Mask untouched.
    /// </summary>
    private UbloxPlatform? _dynModel;
    private PositionFixingMode? _fixMode;
    private int? _fixedAltitude;
    private uint? _fixedAltitudeVariation;
    private sbyte? _minElevation;
    private ushort? _pDop;
    private ushort? _tDop;
    private ushort? _pAcc;
    private ushort? _tAcc;
    private byte? _staticHoldThreshold;
    private byte? _dgpsTimeout;
    private byte? _cnoThresholdNumberSatellites;
    private byte? _cnoFixThreshold;
    private ushort? _staticHoldDistance;
    private UbloxUtcStandard? _utcStandard;

    /// <summary>
    /// Configures the navigation engine on UBlox devices.
    /// </summary>
    /// <param name="cnoThreshold">
    /// A value of 0 to 10 valid
    /// </param>
    public NavigationEngineSettingsCommand(ILogger<NavigationEngineSettingsCommand> logger,
        UbloxPlatform? dynModel = null, PositionFixingMode? fixMode = null, int? fixedAltitude = null,
        uint? fixedAltitudeVariation = null, sbyte? minElevation = null, ushort? pDop = null, ushort? tDop = null,
        ushort? pAcc = null, ushort? tAcc = null, byte? staticHoldThreshold = null, byte? dgpsTimeout = null,
        byte? cnoThresholdNumberSatellites = null, byte? cnoThreshold = null, ushort? staticHoldMaxDistance = null,
        UbloxUtcStandard? utcStandard = null) : base(36, new byte[36], logger, "CFG-NAV5")
    {
        // The command waits for the standard ACK reply rather than a data response.
        CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
        
        // The payload and the fields both start out empty or null, so a null argument hits the
        // equality early return and writes nothing. Example: passing only dynModel leaves Mask
        // with just the AppliedDynModel bit set.
        DynModel = dynModel;
        FixMode = fixMode;
        FixedAltitude = fixedAltitude;
        FixedAltitudeVariation = fixedAltitudeVariation;
        MinElevation = minElevation;
        PDop = pDop;
        TDop = tDop;
        PAcc = pAcc;
        TAcc = tAcc;
        StaticHoldThreshold = staticHoldThreshold;
        DgpsTimeout = dgpsTimeout;
        CnoThresholdNumberSatellites = cnoThresholdNumberSatellites;
        CnoThreshold = cnoThreshold;
        StaticHoldDistance = staticHoldMaxDistance;
        UtcStandard = utcStandard;
    }
    
    /// <summary>
    /// Configures the navigation engine on UBlox devices.
    /// </summary>
    public NavigationEngineSettingsCommand(ILogger<NavigationEngineSettingsCommand> logger,
        UbloxPlatform? dynModel = null, PositionFixingMode? fixMode = null, sbyte? minElevation = null,
        byte? staticHoldThreshold = null, ushort? staticHoldDistance = null) : base(36, new byte[36], logger, "CFG-NAV5")
    {
        CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
        
        // This shorter overload sets only five properties; every other payload byte and mask bit
        // stays zero.
        DynModel = dynModel;
        FixMode = fixMode;
        MinElevation = minElevation;
        StaticHoldDistance = staticHoldDistance;
        StaticHoldThreshold = staticHoldThreshold;
    }

    public byte? CnoThreshold
    {
        // Reads the cached value, not the payload bytes.
        get => _cnoFixThreshold;
        set
        {
            if (_cnoFixThreshold == value)
                return;

            // Offset 25 takes one byte of the value converted as a short; null writes 0 there.
            _cnoFixThreshold = value;
            var payload = GetPayload();
            Array.Copy(
                sourceArray: EndianAwareBitConverter.GetBytes(
                    value: (short?)value ?? 0),
                0,
                destinationArray: payload,
                25, 1);
            UpdatePayload(payload);

            // This flag is shared with CnoThresholdNumberSatellites, so setting either property to
            // null clears it even if the other still holds a value.
            Mask = value == null ? Mask & ~Nav5Bitfield.EnableCnoThreshold : Mask | Nav5Bitfield.EnableCnoThreshold;
        }
    }

    public byte? CnoThresholdNumberSatellites
    {
        get => _cnoThresholdNumberSatellites;
        set
        {
            if (_cnoThresholdNumberSatellites == value)
                return;

            // Written at offset 24, one byte wide, in the same way as CnoThreshold.
            _cnoThresholdNumberSatellites = value;
            var payload = GetPayload();
            Array.Copy(
                sourceArray: EndianAwareBitConverter.GetBytes(
                    value: (short?)value ?? 0),
                0,
                destinationArray: payload,
                24, 1);
            UpdatePayload(payload);

            Mask = value == null ? Mask & ~Nav5Bitfield.EnableCnoThreshold : Mask | Nav5Bitfield.EnableCnoThreshold;
        }
    }

    public byte? DgpsTimeout
    {
        get => _dgpsTimeout;
        set
        {
            if (_dgpsTimeout == value)
                return;

            // Offset 23 holds a single byte; null writes 0.
            _dgpsTimeout = value;
            var payload = GetPayload();
            Array.Copy(
                sourceArray: EndianAwareBitConverter.GetBytes(
                    value: (short?)value ?? 0),
                0,
                destinationArray: payload,
                23, 1);
            UpdatePayload(payload);

            // Only this property toggles EnableTimeOutRtcm.
            Mask = value == null ? Mask & ~Nav5Bitfield.EnableTimeOutRtcm : Mask | Nav5Bitfield.EnableTimeOutRtcm;
        }
    }

    /// <summary>
    /// Navigation platform settings that are applied to the GNSS module before a position fix is produced. 
    /// </summary>
    /// <remarks>
    /// u-blox recommends updating the navigation platform settings in the receiver only while the receiver is not navigating, i.e. before a position fix is produced.
    /// </remarks>
    public UbloxPlatform? DynModel
    {
        get => _dynModel;
        set
        {
            if (_dynModel == value)
                return;

            // Byte 2 takes the enum's numeric value as a single byte.
            _dynModel = value;
            var payload = GetPayload();
            payload[2] = (byte?)value ?? 0;
            UpdatePayload(payload);

            // The field bytes are committed before Mask is assigned, because Mask does its own
            // GetPayload and UpdatePayload round trip on top of the stored payload.
            Mask = value == null ? Mask & ~Nav5Bitfield.AppliedDynModel : Mask | Nav5Bitfield.AppliedDynModel;
        }
    }

    public int? FixedAltitude
    {
        get => _fixedAltitude;
        set
        {
            if (_fixedAltitude == value)
                return;

            // Bytes 4 to 7 take the 32-bit value; null writes four zero bytes.
            _fixedAltitude = value;
            var payload = GetPayload();
            Array.Copy(
                EndianAwareBitConverter.GetBytes(value ?? 0),
                0,
                destinationArray: payload,
                4, 4);
            UpdatePayload(payload);

            // Shared with FixedAltitudeVariation: clearing either one removes the ApplyFixedAlt
            // flag for both.
            Mask = value == null ? Mask & ~Nav5Bitfield.ApplyFixedAlt : Mask | Nav5Bitfield.ApplyFixedAlt;
        }
    }

    public uint? FixedAltitudeVariation
    {
        get => _fixedAltitudeVariation;
        set
        {
            if (_fixedAltitudeVariation == value)
                return;

            // Bytes 8 to 11 take the unsigned 32-bit value.
            _fixedAltitudeVariation = value;
            var payload = GetPayload();
            Array.Copy(
                EndianAwareBitConverter.GetBytes(value ?? 0),
                0,
                destinationArray: payload,
                8, 4);
            UpdatePayload(payload);

            Mask = value == null ? Mask & ~Nav5Bitfield.ApplyFixedAlt : Mask | Nav5Bitfield.ApplyFixedAlt;
        }
    }

    public PositionFixingMode? FixMode
    {
        get => _fixMode;
        set
        {
            if (_fixMode == value)
                return;

            _fixMode = value;
            var payload = GetPayload();
            // Byte 3 takes the enum's numeric value; null writes 0.
            payload[3] = (byte?)value ?? 0;
            UpdatePayload(payload);

            Mask = value == null ? Mask & ~Nav5Bitfield.ApplyFixedAlt : Mask | Nav5Bitfield.ApplyFixedAlt;
        }
    }

    public Nav5Bitfield Mask
    {
        // Decodes bytes 0 and 1 as a 16-bit flag set. Each property setter reads it, ORs in or
        // ANDs out one flag, and writes it back. Example: Mask & ~ApplyStaticHold clears that bit
        // and keeps every other bit.
        get => (Nav5Bitfield)EndianAwareBitConverter.ToUInt16(GetPayload(), 0);
        set
        {
            // Only the two mask bytes are replaced; the rest of the payload is kept.
            var maskIn = EndianAwareBitConverter.GetBytes((ushort)value);
            var payload = GetPayload();
            payload[0] = maskIn[0];
            payload[1] = maskIn[1];
            UpdatePayload(payload);
        }
    }

    public sbyte? MinElevation
    {
        get => _minElevation;
        set
        {
            if (_minElevation == value)
                return;

            _minElevation = value;
            var payload = GetPayload();
            // The signed value is stored as a raw byte; in the default unchecked context, -5
            // becomes 251.
            payload[12] = (byte?)value ?? 0;
            UpdatePayload(payload);

            Mask = value == null ? Mask & ~Nav5Bitfield.ApplyMinElevation : Mask | Nav5Bitfield.ApplyMinElevation;
        }
    }

    public ushort? PAcc
    {
        get => _pAcc;
        set
        {
            if (_pAcc == value)
                return;

            // Bytes 18 and 19 take the 16-bit value.
            _pAcc = value;
            var payload = GetPayload();
            Array.Copy(
                sourceArray: EndianAwareBitConverter.GetBytes(
                    value: value ?? 0),
                0,
                destinationArray: payload,
                18, 2);
            UpdatePayload(payload);

            // Shared with PDop: the DisablePositionalAccuracy flag follows whichever of the two
            // was assigned last.
            Mask = value == null ? Mask & ~Nav5Bitfield.DisablePositionalAccuracy : Mask | Nav5Bitfield.DisablePositionalAccuracy;
        }
    }

    public ushort? PDop
    {
        get => _pDop;
        set
        {
            if (_pDop == value)
                return;
            
            // Bytes 14 and 15 take the 16-bit value.
            _pDop = value;
            var payload = GetPayload();
            Array.Copy(
                sourceArray: EndianAwareBitConverter.GetBytes(
                    value: value ?? 0),
                0,
                destinationArray: payload,
                14, 2);
            UpdatePayload(payload);

            Mask = value == null ? Mask & ~Nav5Bitfield.DisablePositionalAccuracy : Mask | Nav5Bitfield.DisablePositionalAccuracy;
        }
    }

    public ushort? StaticHoldDistance
    {
        get => _staticHoldDistance;
        set
        {
            if (_staticHoldDistance == value)
                return;

            _staticHoldDistance = value;
            var payload = GetPayload();
            // Only a non-null value is written to bytes 28 and 29. A null value leaves those bytes
            // as they were and only clears the flag below.
            if (value is { } holdDistance)
            {
                var bytes = EndianAwareBitConverter.GetBytes(holdDistance);
                payload[28] = bytes[0];
                payload[29] = bytes[1];
            }

            UpdatePayload(payload);

            // Shared with StaticHoldThreshold, so clearing either one removes ApplyStaticHold.
            Mask = value == null ? Mask & ~Nav5Bitfield.ApplyStaticHold : Mask | Nav5Bitfield.ApplyStaticHold;
        }
    }

    public byte? StaticHoldThreshold
    {
        get => _staticHoldThreshold;
        set
        {
            if (_staticHoldThreshold == value)
                return;

            _staticHoldThreshold = value;
            var payload = GetPayload();
            // Byte 22 holds the threshold directly, with no conversion; null writes 0.
            payload[22] = value ?? 0;
            UpdatePayload(payload);

            Mask = value == null ? Mask & ~Nav5Bitfield.ApplyStaticHold : Mask | Nav5Bitfield.ApplyStaticHold;
        }
    }

    public ushort? TAcc
    {
        get => _tAcc;
        set
        {
            if (_tAcc == value)
                return;

            // Bytes 20 and 21 take the 16-bit value.
            _tAcc = value;
            var payload = GetPayload();
            Array.Copy(
                sourceArray: EndianAwareBitConverter.GetBytes(
                    value: value ?? 0),
                0,
                destinationArray: payload,
                20, 2);
            UpdatePayload(payload);

            // Shared with TDop: the DisableTimeAccuracy flag follows whichever of the two was
            // assigned last.
            Mask = value == null ? Mask & ~Nav5Bitfield.DisableTimeAccuracy : Mask | Nav5Bitfield.DisableTimeAccuracy;
        }
    }

    public ushort? TDop
    {
        get => _tDop;
        set
        {
            if (_tDop == value)
                return;

            // Bytes 16 and 17 take the 16-bit value.
            _tDop = value;
            var payload = GetPayload();
            Array.Copy(
                sourceArray: EndianAwareBitConverter.GetBytes(
                    value: value ?? 0),
                0,
                destinationArray: payload,
                16, 2);
            UpdatePayload(payload);

            Mask = value == null ? Mask & ~Nav5Bitfield.DisableTimeAccuracy : Mask | Nav5Bitfield.DisableTimeAccuracy;
        }
    }

    public UbloxUtcStandard? UtcStandard
    {
        get => _utcStandard;
        set
        {
            if (_utcStandard == value)
                return;

            _utcStandard = value;
            var payload = GetPayload();
            // The enum is narrowed to a byte and widened to a short. Only the first byte of the
            // converted result is copied, to offset 30.
            Array.Copy(
                EndianAwareBitConverter.GetBytes((short)(byte)(value ?? 0)),
                0,
                destinationArray: payload,
                30, 1);
            UpdatePayload(payload);

            // Only this property toggles the Utc flag.
            Mask = value == null ? Mask & ~Nav5Bitfield.Utc : Mask | Nav5Bitfield.Utc;
        }
    }
}
