/*
 * Records serial port telemetry through System.Diagnostics.Metrics. Its counters and histograms
 * are created once on a static meter that every instance shares, while each instance tags its
 * measurements with its own port name. Each Record method checks an instrument's Enabled flag
 * first and returns without doing work when nothing is listening. Read and write recordings also
 * measure the time since the previous recorded call from stored timestamps. WriteQueued and
 * WriteCompleted move a queue-depth count up and down with Interlocked operations.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using DotNext.Diagnostics;

namespace DorneBex.Core.IO.Ports;
#pragma warning disable CA2000 // . Not disposing meters *SHOULD* be ok, compared to metrics.
#pragma warning disable CS0169

/// <summary>
/// Holds only per-port state: the port tag, two interval timestamps and the queue depth; every
/// instrument is static.
/// </summary>
internal sealed class SerialPortMetrics
{
    /// <summary>
    /// Static, so the meter and every instrument below exist once, and instances are told apart
    /// only by their port tag.
    /// </summary>
    internal static readonly Meter Meter = new Meter("jslib.serialport", "1.0.0");
    private readonly TagList _baseTags;
    /// <summary>
    /// The same port tag as an array, used to seed a new TagList when an error_type tag is added.
    /// </summary>
    private readonly KeyValuePair<string, object?>[] _baseTagsArray;
    /// <summary>
    /// Set when the instance is created, so the first read interval is measured from construction
    /// rather than from an earlier read.
    /// </summary>
    private Timestamp _lastReadTimestamp = new();
    private Timestamp _lastWriteTimestamp = new();
    /// <summary>
    /// Changed only through Interlocked.Increment and Decrement, so concurrent callers do not lose
    /// updates.
    /// </summary>
    private int _queueDepth;

    public SerialPortMetrics(string portName)
    {
        _baseTags = [new KeyValuePair<string, object?>("port", portName)];
        _baseTagsArray = [.. _baseTags];
    }

    public void RecordBuffer80()
    {
        // This counter is added to without tags, so it is not split by port.
        if (Buffer80.Enabled)
        {
            Buffer80.Add(1);
        }
    }

    public void RecordRead(int bytesRead, double readDurationInMilliseconds)
    {
        // Only the bytes-read histogram's Enabled flag is checked, yet it gates all five read
        // instruments and the timestamp update.
        if (!BytesReadHistogram.Enabled)
        {
            return;
        }

        BytesReadHistogram.Record(bytesRead, _baseTags);
        TotalBytesRead.Add(bytesRead, _baseTags);
        TotalReads.Add(1, _baseTags);
        ReadDurationHistogram.Record(readDurationInMilliseconds, _baseTags);

        // Record read interval
        ReadIntervalHistogram.Record(_lastReadTimestamp.Elapsed.TotalMilliseconds, _baseTags);
        // Restarting the timestamp after recording makes each interval span from one recorded read
        // to the next; while disabled it is not restarted, so the first interval after enabling
        // also covers the disabled period.
        _lastReadTimestamp = new Timestamp();
    }

    public void RecordWrite(int bytesWritten, double writeTimeInMilliseconds)
    {
        // As with reads, the bytes-written histogram alone decides whether any write instrument or
        // the write timestamp is touched.
        if (!BytesWrittenHistogram.Enabled)
        {
            return;
        }

        BytesWrittenHistogram.Record(bytesWritten, _baseTags);
        TotalBytesWritten.Add(bytesWritten, _baseTags);
        TotalWrites.Add(1, _baseTags);
        WriteDurationHistogram.Record(writeTimeInMilliseconds, _baseTags);

        // Record write interval
        WriteIntervalHistogram.Record(_lastWriteTimestamp.Elapsed.TotalMilliseconds, _baseTags);
        _lastWriteTimestamp = new Timestamp();
    }

    public void RecordReadError(SerialError error)
    {
        // Returns only when both error counters are off, because either one may need this error.
        if (!ReadErrors.Enabled && !BufferOverruns.Enabled)
        {
            return;
        }

        // For example, a port named COM3 with SerialError.Frame gives the tags port=COM3 and
        // error_type=Frame.
        TagList errorTags = new(_baseTagsArray)
        {
            { "error_type", error.ToString() },
        };

        // RXOver and Overrun go to the overrun counter; every other SerialError value goes to the
        // read-error counter.
        if (error == SerialError.RXOver || error == SerialError.Overrun)
        {
            if (BufferOverruns.Enabled)
            {
                BufferOverruns.Add(1, errorTags);
            }
        }
        else if (ReadErrors.Enabled)
        {
            ReadErrors.Add(1, errorTags);
        }
    }

    /// <summary>
    /// The caller's text becomes the error_type tag value unchanged.
    /// </summary>
    public void RecordWriteError(string error)
    {
        if (!WriteErrors.Enabled)
        {
            return;
        }

        TagList errorTags = new(_baseTagsArray)
        {
            { "error_type", error },
        };

        WriteErrors.Add(1, errorTags);
    }

    public void RecordPortOpened()
    {
        if (!PortOpenedCount.Enabled)
        {
            return;
        }

        PortOpenedCount.Add(1, _baseTags);
    }

    public void RecordPortClosed()
    {
        if (!PortClosedCount.Enabled)
        {
            return;
        }

        PortClosedCount.Add(1, _baseTags);
    }

    public void WriteQueued()
    {
        // This method only maintains write queue depth.
        Interlocked.Increment(ref _queueDepth);
    }

    /// <summary>
    /// The depth is decremented on both paths, so it stays balanced with WriteQueued even when the
    /// wait histogram has no listener.
    /// </summary>
    public void WriteCompleted(double millisecondsInQueue)
    {
        if (!WriteQueueWaitHistogram.Enabled)
        {
            Interlocked.Decrement(ref _queueDepth);
            return;
        }

        Interlocked.Decrement(ref _queueDepth);
        WriteQueueWaitHistogram.Record(millisecondsInQueue, _baseTags);
    }

    public void RecordWriteTimeout()
    {
        if (!WriteTimeouts.Enabled)
        {
            return;
        }

        WriteTimeouts.Add(1, _baseTags);
    }

    /// <summary>
    /// Each duration recorder takes a value the caller has already measured; no timing happens
    /// here.
    /// </summary>
    public void RecordReadWaitDuration(double milliseconds)
    {
        if (!ReadWaitDurationHistogram.Enabled)
        {
            return;
        }

        ReadWaitDurationHistogram.Record(milliseconds, _baseTags);
    }

    public void RecordReadLoopDuration(double milliseconds)
    {
        if (!ReadLoopDurationHistogram.Enabled)
        {
            return;
        }

        ReadLoopDurationHistogram.Record(milliseconds, _baseTags);
    }

    public void RecordReadWake()
    {
        if (!ReadWakes.Enabled)
        {
            return;
        }

        ReadWakes.Add(1, _baseTags);
    }

    /// <summary>
    /// Instruments are static readonly and created once when the type initializes; the byte
    /// histograms take int values and the timing ones take double milliseconds.
    /// </summary>
    private static readonly Histogram<int> BytesReadHistogram =
        Meter.CreateHistogram<int>("serial.bytes_read", "bytes", "Distribution of bytes read per read operation");

    private static readonly Histogram<double> ReadDurationHistogram =
        Meter.CreateHistogram<double>("serial.read_duration", "ms", "Duration of read operations in milliseconds");

    private static readonly Histogram<double> ReadIntervalHistogram =
        Meter.CreateHistogram<double>("serial.read_interval", "ms", "Time between consecutive read operations");

    private static readonly Histogram<double> ReadWaitDurationHistogram =
        Meter.CreateHistogram<double>("serial.read_wait_duration", "ms", "Time waiting for readable data");

    private static readonly Histogram<int> BytesWrittenHistogram =
        Meter.CreateHistogram<int>("serial.bytes_written", "bytes", "Distribution of bytes written per write operation");

    private static readonly Histogram<double> WriteDurationHistogram =
        Meter.CreateHistogram<double>("serial.write_duration", "ms", "Duration of write operations in milliseconds");

    /// <summary>
    /// Counters take long, and the int byte counts passed by RecordRead and RecordWrite widen to
    /// long implicitly.
    /// </summary>
    private static readonly Counter<long> TotalBytesRead =
        Meter.CreateCounter<long>("serial.total_bytes_read", "bytes", "Total bytes read from serial port");

    private static readonly Counter<long> ReadWakes =
        Meter.CreateCounter<long>("serial.read_wakes", "count", "Total times the read thread was signaled to wake up");

    private static readonly Counter<long> TotalBytesWritten =
        Meter.CreateCounter<long>("serial.total_bytes_written", "bytes", "Total bytes written to serial port");

    private static readonly Counter<long> TotalReads =
        Meter.CreateCounter<long>("serial.read_operations", description: "Total number of read operations");

    private static readonly Counter<long> TotalWrites =
        Meter.CreateCounter<long>("serial.write_operations", description: "Total number of write operations");

    private static readonly Counter<long> ReadErrors =
        Meter.CreateCounter<long>("serial.read_errors", description: "Total number of read errors");

    private static readonly Counter<long> WriteErrors =
        Meter.CreateCounter<long>("serial.write_errors", description: "Total number of write errors");

    private static readonly Counter<long> BufferOverruns =
        Meter.CreateCounter<long>("serial.buffer_overruns", description: "Number of times the buffer overran");

    private static readonly Counter<long> Buffer80 =
        Meter.CreateCounter<long>("serial.buffer_80%_full", description: "Number of times the buffer hit 80% capacity");

    private static readonly Counter<long> PortOpenedCount =
        Meter.CreateCounter<long>("serial.port_opened", description: "Number of times port was opened");

    private static readonly Counter<long> PortClosedCount =
        Meter.CreateCounter<long>("serial.port_closed", description: "Number of times port was closed");

    /// <summary>
    /// Fed only by RecordWrite, which measures the time between consecutive recorded writes.
    /// </summary>
    private static readonly Histogram<double> WriteIntervalHistogram =
        Meter.CreateHistogram<double>("write_interval", "ms", "Time between consecutive write operations");

    private static readonly Histogram<double> WriteQueueWaitHistogram =
        Meter.CreateHistogram<double>("write_queue_wait", "ms", "Time writes spend waiting in queue");

    private static readonly Counter<long> WriteTimeouts =
        Meter.CreateCounter<long>("write_timeouts", description: "Number of write timeout events");

    private static readonly Histogram<double> ReadLoopDurationHistogram =
        Meter.CreateHistogram<double>("serial.read_loop_duration", "ms", "Duration of read loop in milliseconds");
}
