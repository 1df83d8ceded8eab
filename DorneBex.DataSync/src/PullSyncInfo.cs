/*
 * Pairs a long pending total with an int count of local changes.
 */
namespace DorneBex.DataSync;

readonly struct PullSyncInfo(long totalPending, int localChangeCount)
{
    public long TotalPending { get; } = totalPending;
    public int LocalChangeCount { get; } = localChangeCount;
}
