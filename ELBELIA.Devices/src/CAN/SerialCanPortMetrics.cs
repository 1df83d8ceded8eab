/*
 * Publishes CAN port activity as metrics on the shared CanMetrics meter. Frames are counted by
 * outcome: sent, received, unprocessed or invalid. Two histograms time each frame's processing and
 * its full pipeline, and a gauge reports how many frames are in flight. The instruments and the
 * pending count are static, so every instance feeds the same series. Callers bracket each frame
 * with RecordPendingFrame and RecordCompletedFrame, and the meter reads the count through a
 * callback when it collects.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace ELBELIA.Devices.CAN;

internal sealed class SerialCanPortMetrics
{
    private static readonly Counter<long> FramesSent = CanMetrics.Meter.CreateCounter<long>(
        "frames.sent",
        "{frames}",
        "The number of CAN frames sent");

    private static readonly Counter<long> FramesReceived = CanMetrics.Meter.CreateCounter<long>(
        "frames.received",
        "{frames}",
        "The number of CAN frames received");

    private static readonly Counter<long> UnprocessedFrames = CanMetrics.Meter.CreateCounter<long>(
        "unprocessed_frames",
        "{frames}",
        "The number of frames that could not be processed");

    private static readonly Counter<long> InvalidFrames = CanMetrics.Meter.CreateCounter<long>(
        "invalid_frames",
        "{frames}",
        "The number of invalid CAN frames received");

    private static readonly Histogram<double> FrameProcessDuration = CanMetrics.Meter.CreateHistogram<double>(
        "frame.process.duration",
        "ms",
        "The time taken to process a CAN frame");

    private static readonly Histogram<double> FramePipelineDuration = CanMetrics.Meter.CreateHistogram<double>(
        "frame.pipeline.duration",
        "ms",
        "The time taken from receiving a can frame to completion of processing");

    /// <summary>
    /// The callback is polled only at collection time, so the reported value is the in-flight count
    /// at that moment rather than a running series of updates.
    /// </summary>
    private static readonly ObservableUpDownCounter<int> PendingFrames = CanMetrics.Meter.CreateObservableUpDownCounter(
        "frames.pending",
        ObservePendingFrames,
        "{frames}",
        "Number of frames currently pending processing");

    /// <summary>
    /// Shared by all instances and changed only through Interlocked, because frames can start and
    /// finish on different threads; the callback's plain read of an int is atomic.
    /// </summary>
    private static int _pendingFrameCount;

    private static int ObservePendingFrames()
    {
        return _pendingFrameCount;
    }
    
    /// <summary>
    /// Enabled stays false until a listener subscribes, so the early return skips building the tag
    /// list. A null node becomes 0 through GetValueOrDefault and is tagged "00" like node 0; node
    /// 10 is tagged "0A".
    /// </summary>
    public void RecordFrameSent(byte? node = null)
    {
        if (!FramesSent.Enabled)
        {
            return;
        }

        TagList tags = new()
        {
            { "node", node.GetValueOrDefault().ToString("X2") }
        };
        
        FramesSent.Add(1, tags);
    }

    /// <summary>
    /// Uses the same two-digit hex tagging as RecordFrameSent, so the sent and received series
    /// share node labels.
    /// </summary>
    public void RecordFrameReceived(byte? node = null)
    {
        if (!FramesReceived.Enabled)
        {
            return;
        }
        
        TagList tags = new()
        {
            { "node", node.GetValueOrDefault().ToString("X2") }
        };
        
        FramesReceived.Add(1, tags);
    }

    public void RecordUnprocessedFrame()
    {
        if (!UnprocessedFrames.Enabled)
        {
            return;
        }

        UnprocessedFrames.Add(1);
    }

    public void RecordInvalidFrame()
    {
        if (!InvalidFrames.Enabled)
        {
            return;
        }

        InvalidFrames.Add(1);
    }

    public void RecordFrameProcessDuration(double milliseconds)
    {
        if (!FrameProcessDuration.Enabled)
        {
            return;
        }

        FrameProcessDuration.Record(milliseconds);
    }

    /// <summary>
    /// Counts even when no listener is attached, so the gauge is already correct when one
    /// subscribes; each call needs exactly one matching RecordCompletedFrame or the count drifts.
    /// </summary>
    public void RecordPendingFrame()
    {
        Interlocked.Increment(ref _pendingFrameCount);
    }
    
    public void RecordCompletedFrame(double milliseconds)
    {
        // The decrement comes before the Enabled check so the count stays balanced when pipeline
        // timing is not collected; three pending frames and one completion leave the gauge at 2.
        Interlocked.Decrement(ref _pendingFrameCount);
        
        if (!FramePipelineDuration.Enabled)
        {
            return;
        }

        FramePipelineDuration.Record(milliseconds);
    }
}
