/*
 * Exposes the packet parser's activity as static instruments on the shared CanMetrics meter, so
 * every instance reports into the same series. Counters track packets that were parsed, discarded,
 * incomplete or oversized, along with bytes read and invalid escape sequences. Histograms capture
 * packet sizes and parse time. Separate counters track how incoming data was routed between a
 * direct write path and a bounded fallback queue. Each method records one measurement, or two for
 * a fallback enqueue. No method checks Enabled, because no tags are built.
 */
using System.Diagnostics.Metrics;

namespace ELBELIA.Devices.CAN;

internal sealed class SerializedCanPacketParserMetrics
{
    private static readonly Counter<long> PacketsReceivedCounter = CanMetrics.Meter.CreateCounter<long>(
        "packets_received",
        "{packets}",
        "Total number of valid CAN packets successfully parsed and forwarded");
    
    private static readonly Counter<long> PacketsDiscardedCounter = CanMetrics.Meter.CreateCounter<long>(
        "packets_discarded",
        "{packets}",
        "Total number of packets discarded due to errors");
    
    /// <summary>
    /// An integer histogram, so sizes are recorded as whole byte counts with one sample per call.
    /// </summary>
    private static readonly Histogram<int> PacketSizeHistogram = CanMetrics.Meter.CreateHistogram<int>(
        "packet_size",
        "By",
        "Distribution of packet sizes in bytes");
    
    private static readonly Counter<long> BytesProcessedCounter = CanMetrics.Meter.CreateCounter<long>(
        "bytes_processed",
        "By",
        "Total number of bytes processed from the input stream");
    
    private static readonly Counter<long> InvalidEscapeSequencesCounter = CanMetrics.Meter.CreateCounter<long>(
        "invalid_escape_sequences",
        "{sequences}",
        "Total number of invalid escape sequences encountered");
    
    private static readonly Histogram<double> ParseDurationHistogram = CanMetrics.Meter.CreateHistogram<double>(
        "parse_duration",
        "ms",
        "Time spent parsing packets in milliseconds");
    
    private static readonly Counter<long> IncompletePacketsCounter = CanMetrics.Meter.CreateCounter<long>(
        "incomplete_packets",
        "{packets}",
        "Total number of incomplete packets at stream end");
    
    private static readonly Counter<long> OversizedPacketsCounter = CanMetrics.Meter.CreateCounter<long>(
        "oversized_packets",
        "{packets}",
        "Total number of packets that exceeded maximum size");

    /// <summary>
    /// Together with the two fallback counters below, this splits ReceiveData calls by the route
    /// each one took: written directly, queued to the fallback channel, or dropped because that
    /// channel was full.
    /// </summary>
    private static readonly Counter<long> ReceiveFastPathCounter = CanMetrics.Meter.CreateCounter<long>(
        "receive_fast_path",
        "{calls}",
        "Number of ReceiveData calls that used the synchronous PipeWriter.Write fast path");

    private static readonly Counter<long> ReceiveFallbackEnqueuedCounter = CanMetrics.Meter.CreateCounter<long>(
        "receive_fallback_enqueued",
        "{calls}",
        "Number of ReceiveData calls that were enqueued to the fallback bounded channel");

    private static readonly Counter<long> ReceiveFallbackDroppedCounter = CanMetrics.Meter.CreateCounter<long>(
        "receive_fallback_dropped",
        "{calls}",
        "Number of ReceiveData calls dropped due to bounded channel backpressure");

    /// <summary>
    /// Measures volume rather than calls; read with the enqueue counter, it gives mean bytes per
    /// queued call, so 3 calls carrying 48 bytes average 16.
    /// </summary>
    private static readonly Counter<long> ReceiveBytesEnqueuedCounter = CanMetrics.Meter.CreateCounter<long>(
        "receive_bytes_enqueued",
        "By",
        "Number of bytes enqueued into the fallback channel");
    
    public void PacketReceived()
    {
        PacketsReceivedCounter.Add(1);
    }

    public void PacketDiscarded()
    {
        PacketsDiscardedCounter.Add(1);
    }
    
    public void RecordPacketSize(int size)
    {
        PacketSizeHistogram.Record(size);
    }
    
    /// <summary>
    /// Takes a long so a large batch can be added in one call; counters only accept increases, so
    /// callers must pass non-negative counts.
    /// </summary>
    public void BytesProcessed(long count)
    {
        BytesProcessedCounter.Add(count);
    }

    public void InvalidEscapeSequence()
    {
        InvalidEscapeSequencesCounter.Add(1);
    }
    
    /// <summary>
    /// The value is taken as milliseconds to match the histogram's unit, so an elapsed TimeSpan
    /// should be passed as its TotalMilliseconds.
    /// </summary>
    public void RecordParseDuration(double milliseconds)
    {
        ParseDurationHistogram.Record(milliseconds);
    }

    public void IncompletePacket()
    {
        IncompletePacketsCounter.Add(1);
    }
    
    public void OversizedPacket()
    {
        OversizedPacketsCounter.Add(1);
    }

    public void ReceiveFastPath()
    {
        ReceiveFastPathCounter.Add(1);
    }

    /// <summary>
    /// Records both the call and its size, so queue traffic can be read as call frequency and as
    /// byte volume.
    /// </summary>
    public void ReceiveFallbackEnqueued(int bytes)
    {
        ReceiveFallbackEnqueuedCounter.Add(1);
        ReceiveBytesEnqueuedCounter.Add(bytes);
    }

    /// <summary>
    /// Only the call is counted, not its bytes, so the volume lost to backpressure cannot be
    /// derived from these metrics.
    /// </summary>
    public void ReceiveFallbackDropped()
    {
        ReceiveFallbackDroppedCounter.Add(1);
    }
}
