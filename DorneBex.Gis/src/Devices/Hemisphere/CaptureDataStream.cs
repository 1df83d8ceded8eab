/*
 * Writes incoming receiver data to a capture file in the capture folder and times the capture.
 * EnableNmea opens the file and subscribes the NMEA writer to WriteDataFromInput. UpdateReceiver
 * routes the current receiver's DataProcessed events through OnDataProcessed into that event while
 * capture is active. Each writer handler queues its items and drains the queue under the shared
 * _loggerBusy flag. DisableDataCapture unsubscribes the writers, waits for any drain in progress,
 * then flushes and releases the writers.
 */
namespace DorneBex.Gis.Devices.Hemisphere;

using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using Nmea;

public class CaptureDataStream
{
    /// <summary>
    /// Framed byte lines waiting to be written by the binary writer; enqueued by any handler call
    /// and drained by whichever call holds _loggerBusy.
    /// </summary>
    private readonly ConcurrentQueue<Memory<byte>> _binaryQueue = [];
    /// <summary>
    /// NMEA sentences waiting to be written; a call that finds _loggerBusy set only enqueues, and
    /// the running drain loop picks its items up.
    /// </summary>
    private readonly ConcurrentQueue<RawNmeaString> _nmeaQueue = [];
    private readonly IGnssReceiverHost _receiverHost;
    private System.IO.BinaryWriter? _binaryWriter;
    private CaptureType _captureType;
    /// <summary>
    /// Set while a handler drains a queue; DisableDataCapture polls it so the writers are not
    /// disposed mid-write.
    /// </summary>
    private bool _loggerBusy;
    private System.IO.StreamWriter? _nmeaWriter;
    private IGnssReceiver? _receiver;
    /// <summary>
    /// Set by either writer handler on its first call after enabling, and read by the post-enable
    /// check to decide whether data arrived.
    /// </summary>
    private bool _startedLoggingData;
    /// <summary>
    /// Index of the next 20-second flush boundary, reset to 1 on enable so the first periodic flush
    /// happens at 20 s.
    /// </summary>
    private long _writerCounter = 0;

    public CaptureDataStream(IGnssReceiverHost receiverHost, string captureInputDataFolder)
    {
        this._receiverHost = receiverHost;
        this.CaptureInputDataFolder = captureInputDataFolder;
    }

    public Stopwatch CaptureDurationStopwatch { get; } = new();

    /// <summary>
    /// Shows only the minutes and seconds components, so a capture of 1 h 05 m 30 s displays
    /// "05:30".
    /// </summary>
    public string CaptureDurationFormatted => this.CaptureDurationStopwatch.Elapsed.ToString(@"mm\:ss");

    public string CaptureInputDataFolder { get; }

    public string? CapturingFileName { get; private set; }

    public bool IsAttemptingToLogData { get; private set; }

    public List<HemisphereBinaryMessages> BinaryCaptureMessages =
    [
        HemisphereBinaryMessages.Bin35,
        HemisphereBinaryMessages.Bin36,
        HemisphereBinaryMessages.Bin65,
        HemisphereBinaryMessages.Bin66,
        HemisphereBinaryMessages.Bin76,
        HemisphereBinaryMessages.Bin93,
        HemisphereBinaryMessages.Bin94,
        HemisphereBinaryMessages.Bin95
    ];

    public event EventHandler? CancelCaptureCallback;
    /// <summary>
    /// Returns the name of the file that was being written, or null if no capture was open, and
    /// clears it for the next capture.
    /// </summary>
    public async Task<string?> DisableDataCapture()
    {
        // Handlers are removed and the flag is cleared before waiting, so no new write can start
        // while the writers are being closed.
        this.WriteDataFromInput -= this.WriteNmeaDataToLoggingStream;
        this.WriteDataFromInput -= this.WriteBinaryDataToLoggingStream;
        this.IsAttemptingToLogData = false;

        // An async void handler may still be mid-drain; yielding until it clears _loggerBusy lets
        // it finish before its writer is disposed.
        while (this._loggerBusy)
        {
            await Task.Yield();
        }

        if (this._nmeaWriter != null)
        {
            await this._nmeaWriter.FlushAsync();
            await this._nmeaWriter.TryDisposeAsync();
            this._nmeaWriter = null;
        }

        this._binaryWriter?.Flush();

        await this._binaryWriter.TryDisposeAsync();
        this._binaryWriter = null;

        this._startedLoggingData = false;
        this.CaptureDurationStopwatch.Stop();

        var file = this.CapturingFileName;

        this.CapturingFileName = null;

        return file;
    }

    public Task EnableBinary()
    {
        NotificationHelper.SendUser(this,
            new NotificationArgs("Binary Capture is incomplete", "EnableBinary", Severity.Error,
                NotificationActionGroup.None));

        var stream = this.InitFileStream(CaptureType.Binary);
        this._binaryWriter = new BinaryWriter(stream);

        // The returned task completes only after the data-arrival check has passed or the capture
        // has been cancelled.
        return this.EnableCommonElementsAndWaitToCheck();
    }

    public Task EnableNmea()
    {
        var stream = this.InitFileStream(CaptureType.Nmea);
        this._nmeaWriter = new StreamWriter(stream);
        // The file and writer must exist before the handler is attached, because the handler
        // writes to _nmeaWriter as soon as events arrive.
        this.WriteDataFromInput += this.WriteNmeaDataToLoggingStream;

        return this.EnableCommonElementsAndWaitToCheck();
    }

    /// <summary>
    /// Call this whenever the host's current receiver changes; the old subscription is removed
    /// first, so the previous receiver stops feeding the capture and no handler is attached twice.
    /// </summary>
    public void UpdateReceiver()
    {
        if (this._receiver != null)
        {
            this._receiver.DataProcessed -= this.OnDataProcessed;
        }

        this._receiver = this._receiverHost.Current;
        if (this._receiver != null)
        {
            this._receiver.DataProcessed += this.OnDataProcessed;
        }
    }

    public event EventHandler<GnssProcessedDataEventArgs>? WriteDataFromInput;

    /// <summary>
    /// Restarts the timer, then polls, with a 3-second limit passed in, until data has reached a
    /// writer handler or capture was disabled. If neither happened, the empty file is closed and
    /// deleted, the user is warned and CancelCaptureCallback is raised.
    /// </summary>
    private async Task EnableCommonElementsAndWaitToCheck()
    {
        this._writerCounter = 1L;
        this.IsAttemptingToLogData = true;
        this.CaptureDurationStopwatch.Restart();
        await AsyncSpinWait.SpinUntil(() => !this.IsAttemptingToLogData || this._startedLoggingData, TimeSpan.FromSeconds(3),
                TimeSpan.FromMilliseconds(250));

        // Capture was disabled during the wait, so there is nothing left to cancel.
        if (!this.IsAttemptingToLogData)
        {
            return;
        }

        if (this._startedLoggingData)
        {
            return;
        }

        var fileName = await this.DisableDataCapture();

        // DisableDataCapture returns the name set by InitFileStream during the enable call, so it
        // is not null here.
        File.Delete(Path.Combine(this.CaptureInputDataFolder, fileName!));

        NotificationHelper.SendUser(this, new NotificationArgs(
            $"While enabling data capturing, no incoming data in {this._captureType} format was detected. Capture has been canceled. Please enable {this._captureType} incoming messages and try again",
            "No Data Found", Severity.Warning, NotificationActionGroup.None));

        this.CancelCaptureCallback?.Invoke(this, EventArgs.Empty);
    }

    private FileStream InitFileStream(CaptureType captureType)
    {
        this._captureType = captureType;
        var extension = GetExtension(captureType);
        // Name format is "{type}_{yyyyMMdd_HHmmss}.{ext}" from local time, for example
        // "Nmea_<date>_<time>.txt".
        this.CapturingFileName = $"{captureType}_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}";
        return File.OpenWrite(Path.Combine(this.CaptureInputDataFolder, this.CapturingFileName));
    }

    /// <summary>
    /// Binary maps to "bin"; every other capture type maps to "txt".
    /// </summary>
    public static string GetExtension(CaptureType captureType)
    {
        return captureType switch
        {
            CaptureType.Binary => "bin",
            _ => "txt"
        };
    }

    /// <summary>
    /// Events are dropped unless a capture is active, so the writer handlers only see data between
    /// enable and disable.
    /// </summary>
    private void OnDataProcessed(object? sender, GnssProcessedDataEventArgs e)
    {
        if (!this.IsAttemptingToLogData)
        {
            return;
        }

        this.WriteDataFromInput?.Invoke(this, e);
    }

    private byte[] StringToByteArray(string s)
    {
        // One byte per character, so "$BIN" becomes 4 bytes.
        return Encoding.ASCII.GetBytes(s);
    }

    private async void WriteBinaryDataToLoggingStream(object? sender, GnssProcessedDataEventArgs e)
    {
        _ = sender;
        this._startedLoggingData = true;
        if (e.NmeaEventArgs != null)
        {
            // NMEA sentences carried by a non-BIN event are stored as ASCII text lines ending in
            // CRLF, mixed into the same byte stream as the framed binary messages.
            if (e.Message?.StartsWith("BIN") != true)
            {
                e.NmeaEventArgs?.NmeaStrings?.ForEach(x => this._binaryQueue.Enqueue(this.StringToByteArray((string)x + "\r\n")));
            }
        }

        // Returning here skips the drain, so NMEA lines queued above stay in the queue until a
        // later event drains it.
        if (e.Data.IsEmpty || e.Data.Length == 0 || e.Message == null)
        {
            return;
        }

        if (e.Message.StartsWith("BIN"))
        {
            // Each BIN message is framed as "$BIN", then the raw payload bytes, then CRLF.
            var sentenceHeader = this.StringToByteArray("$BIN");
            var allBytes = sentenceHeader.Concat(e.Data.ToArray()).Concat(this.StringToByteArray("\r\n")).ToArray();

            this._binaryQueue.Enqueue(allBytes);
        }

        // Another call is already draining and will also write what this call just queued.
        if (this._loggerBusy)
        {
            return;
        }

        this._loggerBusy = true;
        while (!this._binaryQueue.IsEmpty)
        {
            if (this._binaryQueue.TryDequeue(out var line))
            {
                if (this.IsAttemptingToLogData)
                {
                    this._binaryWriter?.Write(line.Span);
                }
            }
        }

        // Integer division gives the number of whole 20-second periods elapsed; at 45,000 ms with
        // _writerCounter at 2, 45000 / 20000 = 2 triggers a flush and moves the next one to 60 s.
        if (this.CaptureDurationStopwatch.ElapsedMilliseconds / 20000L >= this._writerCounter)
        {
            this._writerCounter++;
            await Task.Run(() => this._binaryWriter?.Flush());
        }

        this._loggerBusy = false;
    }

    private async void WriteNmeaDataToLoggingStream(object? sender, GnssProcessedDataEventArgs e)
    {
        _ = sender;
        // Set before the format check, so any event forwarded to this handler counts as data
        // having arrived for the enable check.
        this._startedLoggingData = true;
        if (!e.IsNmea)
        {
            return;
        }

        e.NmeaEventArgs?.NmeaStrings?.ForEach(x => this._nmeaQueue.Enqueue(x));

        if (this._loggerBusy)
        {
            return;
        }

        this._loggerBusy = true;

        // The await inside the loop lets other events arrive and enqueue; the loop keeps running
        // until the queue is empty, so their items are written in order.
        while (!this._nmeaQueue.IsEmpty)
        {
            if (this._nmeaQueue.TryDequeue(out var line))
            {
                if (this.IsAttemptingToLogData)
                {
                    if (this._nmeaWriter != null)
                    {
                        await this._nmeaWriter.WriteLineAsync(line.AsMemory());
                    }
                }
            }
        }

        // Same 20-second periodic flush rule as the binary writer, so at most about 20 s of
        // buffered text is held in memory between flushes.
        if (this.CaptureDurationStopwatch.ElapsedMilliseconds / 20000L >= this._writerCounter)
        {
            this._writerCounter++;
            if (this._nmeaWriter != null)
            {
                await this._nmeaWriter.FlushAsync();
            }
        }

        this._loggerBusy = false;
    }
}
