/*
 * Splits one parent progress notifier into weighted child notifiers. Each child reports its own
 * percentage and status through its id. The splitter stores them in per-id dictionaries and
 * forwards two things to the parent: a weighted average of all children and the most recently
 * updated non-empty status. Disposing the splitter reports 100% and an empty status once. After
 * that, any late child report is forwarded as 100% and an empty status.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace DorneBex.Mvvm;

public sealed class ProgressSplitter : IDisposable
{
    private readonly IProgressNotifier _progressNotifier;

    private int _allowSplit;
    private int _disposed;
    private int _id;
    private double _totalWeight;

    private readonly ConcurrentDictionary<int, Progress> _progresses = new();

    private readonly ConcurrentDictionary<int, ProgressStatusEntry> _statuses = new();

    private readonly ConcurrentDictionary<int, double> _weights = new();

    public ProgressSplitter(IProgressNotifier progressNotifier)
    {
        _progressNotifier = progressNotifier;
    }

    public void Dispose()
    {
        // The atomic exchange lets only the first Dispose notify the parent; later calls return at
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _progressNotifier.UpdateStatus(string.Empty);
        _progressNotifier.UpdateProgress(Progress.Determinate(100));
    }

    public IProgressNotifier Split(double? weight = null)
    {
        // A null weight counts as 1. Zero or negative weights are rejected before an id is taken.
        weight = (weight ?? 1)<=0 ? throw new ArgumentException("Split progress weight must be greater than 0") : weight ?? 1; 
        // Ids start at 1 and are unique per splitter because of the atomic increment.
        var id = Interlocked.Increment(ref _id);
        if (Interlocked.CompareExchange(ref _allowSplit, 0, 0) != 0)
        {
            throw new InvalidOperationException("Progress cannot be split after receiving progress");
        }
        _weights.AddOrUpdate(id, weight.Value, (_,_) => weight.Value);
        // A child starts at 0%, so its weight already dilutes the average before it reports
        // anything.
        _progresses.AddOrUpdate(id, Progress.Determinate(0), (_, _) => Progress.Determinate(0));
        // Every average divides by this running total: with weights 1 and 3, the children count
        // for 25% and 75%.
        _totalWeight += weight.Value;
        return new IdProgressNotifier(this, id, _progressNotifier.CancellationToken);
    }

    private void UpdateProgress(int id, Progress progress)
    {
        Interlocked.Exchange(ref _allowSplit, 0);
        _progresses.AddOrUpdate(id, progress, (_, _) => progress);
        // Each child's percentage is scaled by its share of the total weight. For example, weights
        // 1 and 3 at 100% and 20% give 100*0.25 + 20*0.75 = 40.
        var currentProgress = _progresses.Sum(p => (p.Value?.ProgressPercentage ?? 0)
            * ((_weights.TryGetValue(p.Key, out var w) ? w : 0) / _totalWeight));

        // Ensure current progress is in expected bounds after float computations
        // ex: 4.7 + 5.0 + 4.9999999 + 4.2999998 should be 19.0 instead of 18.999999
        var cappedProgress = Progress.Determinate((int)Math.Max(0, Math.Min(currentProgress, 100)));

        // Once disposed, any late child report still shows 100% on the parent.
        _progressNotifier.UpdateProgress(Interlocked.CompareExchange(ref _disposed, 1, 1) == 0
            ? cappedProgress
            : Progress.Determinate(100));
    }

    private void UpdateStatus(int id, string status)
    {
        // Each child keeps a single entry, overwritten with its latest status and the time of that
        // update.
        _statuses.AddOrUpdate(id, _ => new ProgressStatusEntry { Status = status, Timestamp = DateTime.Now }, (_, entry) =>
        {
            entry.Status = status;
            entry.Timestamp = DateTime.Now;
            return entry;
        });
        // The newest non-empty status across all children wins. If every status is empty,
        // FirstOrDefault yields null. After disposal, an empty status is sent instead.
        _progressNotifier.UpdateStatus(Interlocked.CompareExchange(ref _disposed, 1, 1)==0 
            ? _statuses.Where(s => !string.IsNullOrEmpty(s.Value.Status)).OrderByDescending(s => s.Value.Timestamp).Select(s => s.Value.Status).FirstOrDefault()!
            : string.Empty);
    }

    /// <summary>
    /// Holds a child's latest status; Timestamp decides which child's status the parent shows.
    /// </summary>
    private sealed class ProgressStatusEntry
    {
        public string Status { get; set; } = "";
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// A child handle that tags each report with its id and routes it back to the splitter. It
    /// shares the parent's cancellation token.
    /// </summary>
    private sealed class IdProgressNotifier : IProgressNotifier
    {
        public IdProgressNotifier(ProgressSplitter splitter, int id, CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
            _splitter = splitter ?? throw new ArgumentNullException(nameof(splitter));
            _id = id;
        }

        public CancellationToken CancellationToken { get; }

        private readonly int _id;
        private readonly ProgressSplitter _splitter;

        public void UpdateProgress(Progress progress)
        {
            _splitter.UpdateProgress(_id, progress);
        }

        public void UpdateStatus(string status)
        {
            _splitter.UpdateStatus(_id, status);
        }
    }
}
