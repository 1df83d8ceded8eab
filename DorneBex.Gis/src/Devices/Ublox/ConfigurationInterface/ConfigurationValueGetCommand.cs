/*
 * Builds a UBX-CFG-VALGET poll for the RAM-layer values of the given keys and decodes the reply
 * into a key-to-raw-value map. The base command settles only after both the VALGET reply and its
 * ACK-ACK arrive. The typed getters then narrow each stored 64-bit raw value to the key's type.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Ublox.ConfigurationInterface;

/// <summary>
/// UBX-CFG-VALGET: polls the current (RAM layer) values of configuration keys. The receiver answers
/// with a CFG-VALGET message holding the key/value pairs, then an ACK-ACK. Keys the receiver did
/// not report read as zero.
/// </summary>
public class ConfigurationValueGetCommand : UbloxCommand
{
    public const byte CfgValGetId = 0x8B;

    private readonly Dictionary<ConfigurationKey, ulong> _values = new();

    /// <summary>
    /// The command completes only once both the VALGET reply and the ACK-ACK have arrived, in
    /// either order, within the 2-second timeout.
    /// </summary>
    public ConfigurationValueGetCommand(ILogger<ConfigurationValueGetCommand> logger, params ConfigurationKey[] keys)
        : base("CFG-VALGET", 0x06, CfgValGetId, CreatePayload(ConfigurationValueGetLayerEnum.Ram, keys), logger)
    {
        CommandAcknowledgementReplyType = UbloxResponse.CommandIdReplyAndStandardAcknowledgement;
        Timeout = TimeSpan.FromMilliseconds(2000);
    }

    public bool GetBoolean(ConfigurationKey key) => GetValue(key) != 0;

    /// <summary>
    /// These getters keep only the low bits of the raw value. For example, 0xFE read by GetByte
    /// gives 254, and read by GetInt8 gives -2.
    /// </summary>
    public byte GetByte(ConfigurationKey key) => unchecked((byte)GetValue(key));

    public sbyte GetInt8(ConfigurationKey key) => unchecked((sbyte)GetValue(key));

    public ushort GetUInt16(ConfigurationKey key) => unchecked((ushort)GetValue(key));

    public ulong GetUInt64(ConfigurationKey key) => GetValue(key);

    protected override bool OnPayloadReceived(List<byte> receivedPayload)
    {
        // version, layer, position (U2), then each key (U4) followed by its value.
        const int headerLength = 4;
        // A reply with less than the 4-byte header cannot be read, so the command fails.
        if (receivedPayload.Count < headerLength)
        {
            return false;
        }

        var data = receivedPayload.ToArray();
        var index = headerLength;
        // Stops once fewer than 4 bytes remain; any shorter tail is ignored.
        while (index + 4 <= data.Length)
        {
            ConfigurationKey key = EndianAwareBitConverter.ToUInt32(data, index, Endianness.Little);
            index += 4;
            int length;
            try
            {
                // The value size is taken from the key itself. A key of unknown size throws here,
                // and the remaining pairs cannot be stepped over, so the command fails.
                length = key.GetDataLengthBytes();
            }
            catch (ArgumentOutOfRangeException)
            {
                Logger.LogWarning("{This} received key {Key} of unknown size", this, key);
                return false;
            }

            // A value cut off by the end of the payload fails the command.
            if (index + length > data.Length)
            {
                return false;
            }

            ulong value = 0;
            // Builds the value from the last byte back to the first, so it is read little-endian.
            // For example, bytes 0x34 0x12 give 0x1234.
            for (var i = length - 1; i >= 0; i--)
            {
                value = (value << 8) | data[index + i];
            }

            // A key that appears twice keeps its last value.
            _values[key] = value;
            index += length;
        }

        return true;
    }

    /// <summary>
    /// A key the receiver did not report reads as 0, the same as a reported zero.
    /// </summary>
    private ulong GetValue(ConfigurationKey key) => _values.TryGetValue(key, out var value) ? value : 0;

    private static byte[] CreatePayload(ConfigurationValueGetLayerEnum layer, IEnumerable<ConfigurationKey> keys)
    {
        // The header is version 0, the layer byte, and a position of 0 as two bytes. Each key
        // follows as four little-endian bytes.
        var payload = new List<byte> { 0x00, (byte)layer, 0x00, 0x00 };
        foreach (var key in keys)
        {
            payload.AddRange(EndianAwareBitConverter.GetBytes(key.Key, Endianness.Little));
        }

        return payload.ToArray();
    }
}
