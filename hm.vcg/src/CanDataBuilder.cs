/*
 * Fluent builder that appends bytes to a CanData frame's payload and writes that payload back into
 * the same frame on Build. Static factories start from error or TPDO frames for an address, and
 * TPDO2 to TPDO4 payloads are seeded with a subindex byte. Multi-byte values are appended
 * little-endian, and MapByte and PadTo rewrite or fill bytes already queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELBELIA.Devices.VCG;

public class CanDataBuilder
{
    /// <summary>
    /// The error payload is the message number followed by the error count, so CreateError(5, 2, a)
    /// yields bytes 05 02.
    /// </summary>
    public static CanDataBuilder CreateError(byte messageNumber, byte errorCount, byte address) =>
    Create(CanData.CreateErrorData(null, address))
        .AddByte(messageNumber)
        .AddByte(errorCount);

    public static CanDataBuilder CreateTpdo1(byte address) =>
        Create(CanData.CreateTpdo1Data(null, address));

    public static CanDataBuilder CreateTpdo2(byte subindex, byte address) =>
        Create(CanData.CreateTpdo2Data([subindex], address));

    public static CanDataBuilder CreateTpdo3(byte subindex, byte address) =>
        Create(CanData.CreateTpdo3Data([subindex], address));

    public static CanDataBuilder CreateTpdo4(byte subindex, byte address) =>
        Create(CanData.CreateTpdo4Data([subindex], address));

    public static CanDataBuilder Create(CanData data) => new(data);

    public CanData Build()
    {
        // Build changes and returns the base frame itself, so calling it again after more Add
        // calls overwrites that same object's Data.
        _baseData.Data = _payload.ToArray();
        return _baseData;
    }

    public CanDataBuilder AddByte(byte val) => ThisHelper(delegate
    {
        _payload.Add(val);
    });

    public CanDataBuilder AddBytes(IEnumerable<byte> bytes)
    {
        return AppendHelper(bytes);
    }

    public CanDataBuilder AddS16(short val) =>
        AppendHelper(DorneBex.Core.EndianAwareBitConverter.GetBytes(val, DorneBex.Core.Endianness.LittleEndian));

    public CanDataBuilder AddS32(int val) =>
        AppendHelper(DorneBex.Core.EndianAwareBitConverter.GetBytes(val, DorneBex.Core.Endianness.LittleEndian));

    public CanDataBuilder AddSByte(sbyte val) => ThisHelper(delegate
    {
        _payload.Add((byte)val);
    });

    public CanDataBuilder AddU16(ushort val) =>
        AppendHelper(DorneBex.Core.EndianAwareBitConverter.GetBytes(val, DorneBex.Core.Endianness.LittleEndian));

    public CanDataBuilder AddU32(uint val) =>
        AppendHelper(DorneBex.Core.EndianAwareBitConverter.GetBytes(val, DorneBex.Core.Endianness.LittleEndian));

    public CanDataBuilder MapByte(int index, Func<byte, byte> selector)
    {
        var item = _payload[index];
        item = selector(item);
        _payload[index] = item;
        return this;
    }

    public CanDataBuilder Pad(int count) =>
        Enumerable.Range(0, count).Aggregate(this, static (t, i) => t.AddByte(0));

    /// <summary>
    /// PadTo(8) on a 3-byte payload adds 5 zero bytes, while a payload longer than the target gives
    /// a negative count, which Enumerable.Range rejects.
    /// </summary>
    public CanDataBuilder PadTo(int length)
    {
        return Pad(length - _payload.Count);
    }

    private CanDataBuilder AppendHelper(IEnumerable<byte> bytes) =>
        ThisHelper(delegate
    {
        _payload.AddRange(bytes);
    });

    private CanDataBuilder ThisHelper(Action proc)
    {
        proc();
        return this;
    }

    public CanDataBuilder(CanData baseData)
    {
        _baseData = baseData;
        // The payload starts as a copy of any existing data, so a subindex passed by a factory
        // stays the first byte.
        _payload = _baseData.Data?.ToList() ?? [];
    }

    private readonly CanData _baseData;
    private readonly List<byte> _payload;
}
