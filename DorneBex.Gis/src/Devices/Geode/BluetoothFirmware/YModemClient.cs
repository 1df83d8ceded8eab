/*
 * Uploads a stream using a YModem-style protocol over an IGnssDataProvider. A DataReceived handler
 * queues incoming bytes, and each packet send reads one reply byte from that queue. SendFile sends
 * block 0, which holds the file name and length, then numbered 1024-byte STX blocks starting at 1,
 * each of which must be ACKed. It finishes with EOT and an all-zero SOH block. Dispose
 * unsubscribes the handler that the constructor attached.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware;

/// <summary>
/// ESF-B1-RM and ESF-B1-SM Common API User Interface Definition
/// https://files.hemispheregnss.com/Lists/Marketing%20Collateral/Attachments/753/ESF-B1%20Common%20API%20User%20Interface%20Definition_10_v1.1.16.pdf
/// </summary>
/// <remarks>
/// https://stackoverflow.com/a/13699058
/// </remarks>
public class YModemClient : IDisposable
{
    #region Fields

    private const byte SOH = 1;
    private const byte STX = 2;
    private const byte EOT = 4;
    private const byte ACK = 6;

    private const byte NAK = 21;

    /// <summary>
    /// Filled on the event thread and drained by ReadByte and SendPackets, so it must be a
    /// concurrent queue.
    /// </summary>
    private readonly ConcurrentQueue<byte> _inData;

    #endregion

    #region Constructors

    public YModemClient(IGnssDataProvider serialConnection)
    {
        SerialConnection = serialConnection;
        SerialConnection.DataReceived += OnDataReceived;
        _inData = new ConcurrentQueue<byte>();
    }

    #endregion

    #region Public Properties

    public IGnssDataProvider SerialConnection { get; }

    #endregion

    #region Public Methods

    public void Dispose()
    {
        if (SerialConnection != null) SerialConnection.DataReceived -= OnDataReceived;
    }

    /// <summary>
    /// The EOT byte gets 2 tries and must be ACKed, since a NAK counts as failure here. The closing
    /// zero block accepts either ACK or NAK.
    /// </summary>
    public async Task SendEOT()
    {
        await SendPackets(new[] { new byte[] { EOT } }, false, 2);

        await Task.Delay(100);

        var data = new byte[128];
        for (var i = 3; i < 128; i++)
            data[i] = 0x00;

        await SendPackets(new[]
        {
            new byte[] { SOH }, new byte[] { 0x00 }, new byte[] { 0xff }, data, new byte[] { 0x00 }, new byte[] { 0x00 },
            new byte[] { 0x32 }
        }, true, 10);
    }

    /// <remarks>
    /// https://stackoverflow.com/a/56441069
    /// </remarks>
    public async Task SendFile(Stream stream, string name)
    {
        // Only the bytes from the current stream position onward are sent and announced as the
        // length.
        var length = (int)(stream.Length - stream.Position);

        // Send Initial Packet - this provides the filename and length
        var initialPacket = BuildInitialPacket(name, length);

        await SendPackets(initialPacket, false, 10);

        var data = new byte[1024];

        var block = 1;
        while (stream.Position < stream.Length)
        {
            var dataLength = stream.Length - stream.Position;

            var readCount = await stream.ReadAsync(data, 0, 1024);

            // Don't send the whole buffer on the last read, else it sends old data
            if (dataLength < 1024)
                for (var i = (int)dataLength; i < 1024; i++)
                    data[i] = 0x00;

            var packets = BuildPackets(block, data);

            await SendPackets(packets, false, 10);

            // Reports bytes sent so far, capped at the total; for length 2500 the reports are
            // 1024, 2048 and then 2500.
            ProgressUpdated?.Invoke(this,
                new ProgressEventArgs(Math.Min(length, block * 1024), length));

            block++;
        }

        await SendEOT();
    }

    #endregion

    #region Private Methods

    #region Building packets

    /// <summary>
    /// Lays out the 128-byte header as the name, a NUL byte, the length in decimal ASCII, then 0x20
    /// and 0x30. For "fw.bin" and length 2500 that is bytes 0 to 5 for the name, byte 6 as NUL,
    /// bytes 7 to 10 as "2500", then 11 and 12, with the rest left zero. The block goes out as SOH,
    /// block 0, complement 0xFF, the data, and the CRC high byte then low byte.
    /// </summary>
    private static byte[][] BuildInitialPacket(string fileName, int length)
    {
        var data = new byte[128];
        var filenameData = System.Text.Encoding.ASCII.GetBytes(fileName);
        Array.Copy(filenameData, 0, data, 0, filenameData.Length);

        data[filenameData.Length] = 0x00;

        var fileLength = System.Text.Encoding.ASCII.GetBytes(length.ToString());
        Array.Copy(fileLength, 0, data, 1 + filenameData.Length, fileLength.Length);
        data[1 + filenameData.Length + fileLength.Length] = 0x20;
        data[2 + filenameData.Length + fileLength.Length] = 0x30;

        var crc = CalculateCRC(data);

        var packets = new[]
        {
            new byte[] { SOH },
            new byte[] { 0x00 },
            new byte[] { 0xff },
            data,
            new[] { (byte)(crc >> 8) },
            new[] { (byte)(crc & 0x00ff) }
        };

        return packets;
    }

    /// <summary>
    /// The block number is cast to a byte, so it wraps: block 256 is sent as 0x00 with complement
    /// 0xFF. SendFile always passes 1024 bytes, so the 0x1A fill adds nothing in that path.
    /// </summary>
    private static byte[][] BuildPackets(int block, byte[] data)
    {
        var dataFull = new byte[1024];
        Array.Copy(data, 0, dataFull, 0, data.Length);

        // Fill with Ctrl+Z (0x1A)
        for (var i = data.Length; i < dataFull.Length; i++)
            dataFull[i] = 0x1A;

        var crc = CalculateCRC(data);

        byte[][] packets =
        {
            new byte[] { STX },
            new[] { (byte)block },
            new[] { (byte)~block },
            dataFull,
            new[] { (byte)(crc >> 8) },
            new[] { (byte)(crc & 0xff) }
        };
        return packets;
    }

    #endregion

    #region CRC calculation

    private static ushort CalculateCRC(IEnumerable<byte> data)
    {
        // CRC-16 with polynomial 0x1021 and starting value 0. The two extra zero bytes push the
        // last 16 data bits through the register so the result is final.
        var crc = data.Aggregate(0, UpdateCRC);

        // Two extra blank characters at the end of the CRC
        crc = UpdateCRC(crc, 0x00);
        crc = UpdateCRC(crc, 0x00);

        return (ushort)crc;
    }

    private static int UpdateCRC(int crc, byte b)
    {
        // Bit 0x100 acts as a sentinel: each pass shifts the next data bit, most significant
        // first, into the low bit of crc. When the sentinel reaches 0x10000 after exactly 8
        // passes, the loop ends.
        var markedByte = b | 0x100;
        do
        {
            crc <<= 1;
            markedByte <<= 1;
            if ((markedByte & 0x100) != 0)
                ++crc;
            // A set bit 16 means a 1 was shifted out of the 16-bit register, so the polynomial is
            // applied; the final mask drops the bits above 16.
            if ((crc & 0x10000) != 0)
                crc ^= 0x1021;
        } while ((markedByte & 0x10000) == 0);

        return crc & 0xffff;
    }

    #endregion

    #region Device communication

    private void OnDataReceived(object? sender, GnssDataReceivedEventArgs e)
    {
        foreach (var data in e.Data.ToArray()) _inData.Enqueue(data);
    }

    private async Task<byte> ReadByte()
    {
        if (_inData.TryDequeue(out var dequeued))
            return dequeued;

        // There may not be any pending incoming data yet.
        // Retry for up to 10 seconds waiting for data to become available
        for (var i = 0; i < 100; i++)
        {
            if (_inData.TryDequeue(out dequeued))
                return dequeued;
            await Task.Delay(100);
        }

        throw new IOException("Read operation failed.");
    }

    private async Task SendPackets(byte[][] packetGroups, bool isEndOfFile = false, int attemptOverride = 10)
    {
        // Stale bytes are cleared once before the first attempt, so a leftover reply is not read
        // as the answer to this packet. Retries do not clear the queue again.
        while (_inData.TryDequeue(out _))
        {
            /* flush out any stale incoming data */
        }

        var attempts = 0;
        while (attempts < attemptOverride)
        {
            foreach (var packetGroup in packetGroups) await SerialConnection.SendCommand(packetGroup);

            var response = await ReadByte();
            // Any reply other than ACK (or NAK for an end-of-file packet) uses up one attempt and
            // resends every part of the packet. A ReadByte timeout throws straight away without
            // retrying.
            if (response == ACK) return;

            if (isEndOfFile)
                if (response == NAK)
                    return;

            attempts++;
        }

        throw new IOException("Remote did not acknowledge packet within the number of retry attempts.");
    }

    #endregion

    #endregion

    #region Public Events

    public event EventHandler<ProgressEventArgs>? ProgressUpdated;

    #endregion
}
