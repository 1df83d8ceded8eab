using System;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
/// Event arguments describing a VCG cycle
/// </summary>
public class VCGCycleEventArgs : AsyncEventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="VCGCycleEventArgs" /> class.
    /// </summary>
    /// <param name="observer">The observer</param>
    /// <param name="isFlush">Whether the cycle is a flush</param>
    /// <param name="type">The grain gage data type</param>
    /// <param name="isStart">Whether this is the start of the cycle</param>
    public VCGCycleEventArgs(int observer, bool isFlush, GrainGageDataType type, bool isStart)
    {
        // The constructor stores each argument unchanged, with no checks, so any observer value
        // and any combination of flush and start flags is accepted as given.
        Observer = observer;
        IsFlush = isFlush;
        Type = type;
        IsStart = isStart;
    }

    /// <summary>
    /// Gets whether the cycle is a flush
    /// </summary>
    public bool IsFlush { get; }

    /// <summary>
    /// Gets whether this is the start of the cycle
    /// </summary>
    public bool IsStart { get; }

    /// <summary>
    /// Gets the observer
    /// </summary>
    public int Observer { get; }

    /// <summary>
    /// Gets the grain gage data type
    /// </summary>
    public GrainGageDataType Type { get; }
}
