using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;

using DorneBex.Core;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Hemisphere;

using Microsoft.Extensions.Logging;

namespace DorneBex.Gis;

/// <summary>
/// Handles updating the firmware on the Geode.
/// </summary>
public class GeodeFirmwareUpdateHost : IDisposable
{
    private readonly StringBuilder _receivedData;
    private readonly HemisphereReceiver _receiver;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private YModemClient? _client;
    private long _currentWork;
    private string? _status;
    private long _totalWork;

    /// <summary>
    /// Initializes a new instance of the <see cref="GeodeFirmwareUpdateHost"/> class.
    /// </summary>
    /// <param name="receiver">The Geode.</param>
    /// <param name="loggerFactory">A logger factory.</param>
    public GeodeFirmwareUpdateHost(HemisphereReceiver receiver, ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = loggerFactory.CreateLogger<GeodeFirmwareUpdateHost>();

        _receivedData = new StringBuilder();
        _receiver = receiver;
        // Every byte the receiver sends is buffered here from construction on, so the bootloader
        // prompt can be matched by text later; the handler is removed on dispose.
        _receiver.DataProvider.DataReceived += DataProviderOnDataReceived;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _receiver.DataProvider?.DataReceived -= DataProviderOnDataReceived;
        lock (_receivedData)
        {
            _receivedData.Clear();
        }
    }

    /// <summary>
    /// Raised when the progress of the file transfer is updated.
    /// </summary>
    public event EventHandler<ProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Sends a firmware file to the connected Geode.
    /// </summary>
    /// <param name="fileName">The path of the file to send.</param>
    /// <returns>A task representing the file transfer.</returns>
    public async Task Update(string fileName)
    {
        // The stream is closed once the update task completes.
        using var stream = File.Open(fileName, FileMode.Open);
        await Update(stream, fileName).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a firmware file to the connected Geode.
    /// </summary>
    /// <param name="stream">A stream of the firmware file data.</param>
    /// <param name="fileName">The name of the file.</param>
    /// <returns>A task representing the file transfer.</returns>
    public async Task Update(Stream stream, string fileName)
    {
        // Disable correction source polling so that it doesn't interfere with the firmware update
        var correctionSourcePollingEnabled = _receiver.IsPollingCorrectionSource;

        _status = string.Empty;
        _currentWork = 0;
        _totalWork = 0;
        Exception? taskException = null;

        try
        {
            // Disable correction polling to avoid issues when switching from referenced bootloader -> app -> bootloader
            await _receiver.DisableCorrectionSourcePolling().ConfigureAwait(false);

            _logger.LogInformation("Beginning firmware update process with file {0}.", fileName);

            // The YModem client needs a serial provider; any other data provider fails here,
            // inside the try block, so polling is still restored before the exception is rethrown.
            _client = new(_receiver.DataProvider as ISerialGnssDataProvider ?? throw new ArgumentException("Receiver must be connected via USB or serial to perform a firmware update."));
            _client.ProgressUpdated += OnProgressUpdated;

            // Enter bootloader mode
            UpdateStatus("Entering bootloader...");

            _logger.LogDebug("Entering bootloader mode.");
            // These two commands run through the receiver's command path before the raw bootloader
            // text commands, which go straight to the data provider.
            await SendCommand(new JOffCommand(true, _loggerFactory.CreateLogger<JOffCommand>())).ConfigureAwait(false);
            await SendCommand(new JConnCommand("PortU", "PortA", _loggerFactory.CreateLogger<JConnCommand>())).ConfigureAwait(false);

            await Task.Delay(250);

            // Clear received data before invalidating the app image, which takes a few seconds.
            lock (_receivedData)
            {
                _receivedData.Clear();
            }

            await _receiver.DataProvider.SendCommand("at+ab invalidateapplication\r\n").ConfigureAwait(false);

            var timer = Stopwatch.StartNew();
            var enteredBootloader = false;
            // The buffer is polled every 250 ms for up to 6 seconds; the whole accumulated text is
            // searched each time, so a prompt split across two reads is still found.
            while (timer.ElapsedMilliseconds < 6000)
            {
                lock (_receivedData)
                {
                    enteredBootloader = _receivedData.ToString().Contains("Download Application Image");
                }

                if (enteredBootloader)
                {
                    break;
                }

                await Task.Delay(250);
            }

            if (!enteredBootloader)
            {
                throw new Exception("Failed to enter bootloader mode.");
            }

            // The reply to the bootloader menu is sent as a plain string with no line ending.
            await _receiver.DataProvider.SendCommand("1").ConfigureAwait(false);

            await Task.Delay(250);

            // Transfer binary
            _logger.LogDebug("Beginning file transfer.");
            UpdateStatus("Transferring binary....");
            // Unlike the other awaits in this method, this one has no ConfigureAwait(false), so
            // the rest of the method resumes on the captured context if there is one.
            await _client.SendFile(stream, Path.GetFileName(fileName));
            _logger.LogDebug("Firmware binary transferred correctly.");

            // Clean up
            UpdateStatus("Cleaning up...");
            // The order of "A", a 250 ms pause, then "2", followed by the parameterless JConn, is
            // the cleanup sequence; each step is sent without waiting for a reply.
            await _receiver.DataProvider.SendCommand("A").ConfigureAwait(false);
            await Task.Delay(250).ConfigureAwait(false);
            await _receiver.DataProvider.SendCommand("2").ConfigureAwait(false);
            await SendCommand(new JConnCommand(_loggerFactory.CreateLogger<JConnCommand>())).ConfigureAwait(false);

            _logger.LogInformation("Firmware update completed successfully.");
            UpdateStatus("Done.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occurred during firmware update process.");
            // The exception is held until polling has been restored, then rethrown with its
            // original stack trace.
            taskException = ex;
        }
        finally
        {
            if (correctionSourcePollingEnabled)
            {
                await _receiver.EnableCorrectionSourcePolling().ConfigureAwait(false);
            }
        }

        if (taskException is not null)
        {
            ExceptionDispatchInfo.Capture(taskException).Throw();
        }
    }

    private void DataProviderOnDataReceived(object? sender, GnssDataReceivedEventArgs e)
    {
        lock (_receivedData)
        {
            // The data is decoded as ASCII, so bytes above 0x7F become '?' and cannot match the
            // prompt text.
            _receivedData.Append(Encoding.ASCII.GetString(e.Data.ToArray()));
        }
    }

    private void OnProgressUpdated(object? sender, ProgressEventArgs e)
    {
        _currentWork = e.CurrentWork;
        _totalWork = e.TotalWork;

        // The status passed on is the one last set by UpdateStatus, so progress reports from the
        // YModem client carry the current stage text.
        ProgressChanged?.Invoke(this, new ProgressEventArgs(_currentWork, _totalWork, _status));
    }

    private Task SendCommand(HemisphereAsciiCommand command)
    {
        // Any send failure is wrapped so the caller can tell which command failed.
        return _receiver.SendCommand(command, (c, e) => new ReceiverCommandFailedException("Failed to send command", e, command));
    }

    private void UpdateStatus(string status)
    {
        _status = status;
        ProgressChanged?.Invoke(this, new ProgressEventArgs(_currentWork, _totalWork, _status));
    }

    /// <summary>
    /// Implements the YModem protocol for transferring files.
    /// </summary>
    public class YModemClient
    {
        /// <summary>
        /// The event is set on every receipt but never waited on; ReadByte polls the queue instead.
        /// </summary>
        private readonly AutoResetEvent _dataReceived;
        private readonly ConcurrentQueue<byte> _inData;

        private const byte SOH = 0x01;
        private const byte STX = 0x02;
        private const byte EOT = 0x04;
        private const byte ACK = 0x06;
        private const byte NACK = 0x15;

        /// <summary>
        /// Gets or sets the read timeout, in milliseconds.
        /// </summary>
        public int ReadTimeout { get; set; } = 10000;

        /// <summary>
        /// Initializes a new instance of the <see cref="YModemClient"/> class.
        /// </summary>
        /// <param name="serialConnection">A connection to a Geode using serial communication.</param>
        public YModemClient(ISerialGnssDataProvider serialConnection)
        {
            SerialConnection = serialConnection;
            SerialConnection.DataReceived += OnDataReceived;
            _dataReceived = new AutoResetEvent(false);
            _inData = new ConcurrentQueue<byte>();
        }

        /// <summary>
        /// Gets the serial connection through which all serial communication happens.
        /// </summary>
        public ISerialGnssDataProvider SerialConnection { get; }

        /// <summary>
        /// Raised when the progress of the file transfer is updated.
        /// </summary>
        public event EventHandler<ProgressEventArgs>? ProgressUpdated;

        /// <summary>
        /// Builds the first packet of the YModem protocol. The initial packet contains metadata about the file being sent.
        /// </summary>
        /// <param name="fileName">The name of the file being sent.</param>
        /// <param name="length">The size of the file in bytes.</param>
        /// <returns>A byte array containing the first packet of the YModem transfer.</returns>
        private static byte[] BuildInitialPacket(string fileName, int length)
        {
            // Layout: SOH, block 0, its complement 0xFF, 128 payload bytes, then a 2-byte CRC,
            // big-endian, for 133 bytes in all. The name, its NUL, the decimal length and its NUL
            // must fit within the 128 bytes, or Array.Copy throws.
            var packet = new byte[128 + 5];
            packet[0] = SOH;
            packet[1] = 0x00;       // Block number (0)
            packet[2] = 0xff;       // Block number complement

            // Copy file name
            var fileNameBytes = Encoding.ASCII.GetBytes(fileName);
            Array.Copy(fileNameBytes, 0, packet, 3, fileNameBytes.Length);
            packet[3 + fileNameBytes.Length] = 0x00;

            // Copy file length
            var lengthBytes = Encoding.ASCII.GetBytes(length.ToString());
            // The length is written as decimal ASCII after the name's NUL. For example, "fw.bin"
            // then 12345 gives "fw.bin\0" followed by "12345\0", with the rest left zero.
            Array.Copy(lengthBytes, 0, packet, 3 + fileNameBytes.Length + 1, lengthBytes.Length);
            packet[3 + fileNameBytes.Length + 1 + lengthBytes.Length] = 0x00;

            // Add CRC
            var crc = CalculateCRC(packet.Skip(3).Take(128));
            packet[packet.Length - 2] = (byte)(crc >> 8);
            packet[packet.Length - 1] = (byte)(crc & 0xFF);

            return packet;
        }

        /// <summary>
        /// Builds a single data packet of the YModem protocol. The payload can be a maximum of 1024 bytes.
        /// </summary>
        /// <param name="block">The index of the block being sent, beginning at 1.</param>
        /// <param name="data">A byte array of 1024 bytes or less containing the file data to be sent.</param>
        /// <returns>A byte array containing a single packet of the YModem transfer.</returns>
        private static byte[] BuildPacket(int block, byte[] data)
        {
            // Every data packet is a 1024-byte STX block, even for a short final chunk: 3 header
            // bytes, 1024 data bytes and 2 CRC bytes, 1029 in all.
            var packet = new byte[1024 + 5];
            packet[0] = STX;
            // The block number wraps modulo 256, so block 256 is sent as 0x00 with complement
            // 0xFF.
            packet[1] = (byte)block;
            packet[2] = (byte)~block;

            // Copy data
            Array.Copy(data, 0, packet, 3, data.Length);

            // Pad unused bytes with 0x1A.
            for (int i = 3 + data.Length; i < packet.Length - 2; ++i)
            {
                packet[i] = 0x1a;
            }

            // Add CRC
            var crc = CalculateCRC(packet.Skip(3).Take(1024));
            packet[packet.Length - 2] = (byte)(crc >> 8);
            packet[packet.Length - 1] = (byte)(crc & 0xFF);

            return packet;
        }

        /// <summary>
        /// Calculates the CRC checksum for a set of bytes.
        /// </summary>
        /// <param name="data">A set of data whose CRC checksum is to be calculated.</param>
        /// <returns>The calculated CRC checksum.</returns>
        private static ushort CalculateCRC(IEnumerable<byte> data)
        {
            var crc = data.Aggregate(0, UpdateCRC);
            // Feeding two zero bytes after the data shifts the last data bits fully through the
            // 16-bit register; this is the augmented form of the CRC-16 with polynomial 0x1021,
            // starting from 0.
            crc = UpdateCRC(crc, 0);
            crc = UpdateCRC(crc, 0);

            return (ushort)crc;
        }

        /// <summary>
        /// Updates the CRC checksum with a new byte.
        /// </summary>
        /// <param name="crc">The current checksum.</param>
        /// <param name="b">A byte to be incorporated to the checksum calculation.</param>
        /// <returns>The updated CRC checksum.</returns>
        private static int UpdateCRC(int crc, byte b)
        {
            // The 0x100 marker bit reaches bit 16 after eight shifts, which ends the loop after
            // exactly eight data bits.
            var i = b | 0x100;

            do
            {
                crc <<= 1;
                i <<= 1;

                if ((i & 0x0100) != 0)
                {
                    ++crc;
                }

                if ((crc & 0x10000) != 0)
                {
                    crc = crc ^ 0x1021;
                }
            } while ((i & 0x10000) == 0);

            return crc & 0xFFFF;
        }

        /// <summary>
        /// Sends data using the YModem protocol.
        /// </summary>
        /// <param name="stream">A stream of the data to be written.</param>
        /// <param name="name">The name of the file.</param>
        /// <returns>A task representing the data transfer.</returns>
        public async Task SendFile(Stream stream, string name)
        {
            // The length is counted from the current position, so a stream that has already been
            // partly read sends only the rest. Files of 2 GiB or more overflow the int cast.
            int length = (int)(stream.Length - stream.Position);

            // Build and send initial header packet
            var initialPacket = BuildInitialPacket(name, length);
            await SendPacket(initialPacket);

            var data = new byte[1024];
            var blockSize = 1024;
            int block = 1;

            while (stream.Position < stream.Length)
            {
                var read = await stream.ReadAsync(data, 0, blockSize);
                if (read > 0)
                {
                    // Only the bytes read are passed to BuildPacket, so a short final read is
                    // padded with 0x1A.
                    var packet = BuildPacket(block, data[..read]);

                    await SendPacket(packet);

                    // Progress is capped at the total length. For example, a 2500-byte file
                    // reports 1024, 2048, then 2500.
                    ProgressUpdated?.Invoke(this, new ProgressEventArgs(Math.Min(length, block * blockSize), length));
                }

                block++;
            }

            await SendEOT();
        }

        /// <summary>
        /// Sends a file using the YModem protocol.
        /// </summary>
        /// <param name="fileName">The name of the file to be sent.</param>
        /// <returns>A task representing the file transfer.</returns>
        /// <exception cref="IOException">When the file transfer fails.</exception>
        public async Task SendFile(string fileName)
        {
            using var stream = File.OpenRead(fileName);
            await SendFile(stream, Path.GetFileName(fileName));
        }

        private void OnDataReceived(object? sender, GnssDataReceivedEventArgs e)
        {
            var span = e.Data.Span;
            for (var i = 0; i < span.Length; i++)
            {
                _inData.Enqueue(span[i]);
            }

            _dataReceived.Set();
        }

        private async Task<byte> ReadByte()
        {
            if (_inData.TryDequeue(out byte b))
            {
                return b;
            }

            // Poll for another byte.
            for (var i = 0; i < 100; i++)
            {
                if (_inData.TryDequeue(out b))
                {
                    return b;
                }

                await Task.Delay(100);
            }

            // If no data becomes availabe in 10 seconds, terminate.
            throw new IOException("Read operation failed.");
        }

        private Task SendEOT()
        {
            return SendPacket(new byte[] { EOT });
        }

        private async Task SendPacket(byte[] packet)
        {
            // Drain the incoming buffer.
            while (_inData.TryDequeue(out _)) ;

            var attempts = 0;
            // Any byte other than ACK, NACK included, counts as one failed attempt and resends the
            // packet. A read timeout throws at once instead of retrying.
            while (attempts < 10)
            {
                // Send packet to remote
                await SerialConnection.SendCommand(packet).ConfigureAwait(false);

                var response = await ReadByte();
                if (response == ACK)
                {
                    return;
                }

                ++attempts;
            }

            throw new IOException("Remote did not acknowledge packet within the number of retry attempts.");
        }
    }
}
