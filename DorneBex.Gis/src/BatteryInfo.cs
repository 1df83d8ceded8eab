/*
 * Stores one immutable battery reading and reports how long ago it was received.
 */
using System;

namespace DorneBex.Gis;

public class BatteryInfo(int percentage, int status, int id, DateTime localReceiveTime)
{
    /// <summary>
    /// Recomputed on every read from DateTime.UtcNow; the subtraction ignores the receive time's
    /// DateTimeKind.
    /// </summary>
    public TimeSpan Elapsed => DateTime.UtcNow - LocalReceiveTime;
    public int Id { get; } = id;
    public DateTime LocalReceiveTime { get; } = localReceiveTime;
    public int Percentage { get; } = percentage;
    public int Status { get; } = status;
}
