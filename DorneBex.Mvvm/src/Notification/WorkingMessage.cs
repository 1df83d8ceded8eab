/*
 * Tracks outstanding background work and tells listeners when the first worker appears and when
 * the last one is gone. Send registers a worker in the static WorkingMessages list, reusing one
 * with the same token. It broadcasts through WeakReferenceMessenger only when the list goes from
 * empty to one entry. Hide removes a worker, sets any wait event stored for it, and broadcasts a
 * HideGuid message when the list empties. Equality and hashing use only the id, and all list and
 * wait-event access holds the WorkingMessages lock.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace DorneBex.Mvvm.Notification;

public class WorkingMessage : IEquatable<WorkingMessage>
{
    /// <summary>
    /// A fixed, non-empty id that marks the hide broadcast; show broadcasts use Guid.Empty.
    /// </summary>
    private static readonly Guid HideGuid = new(1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1);
    private static readonly Dictionary<object, ManualResetEventSlim> Trash = [];
    private static readonly Dictionary<WorkingMessage, ManualResetEventSlim> WaitEvents = [];
    private static readonly List<WorkingMessage> WorkingMessages = [];
    private readonly Guid _id;
    /// <summary>
    /// Started at construction, so Elapsed and the hide timings count from the moment Send created
    /// the worker.
    /// </summary>
    private readonly Stopwatch _timer = Stopwatch.StartNew();
    /// <summary>
    /// Compared by reference, so two equal but distinct strings are different tokens. Caller-name
    /// tokens still match across calls from the same member, because compile-time string literals
    /// are interned.
    /// </summary>
    private object? _token;
    private string? _toString;

    /// <summary>
    /// Builds the show broadcast, whose id is Guid.Empty.
    /// </summary>
    private WorkingMessage()
        : this(Guid.Empty)
    {
    }

    private WorkingMessage(Guid guid)
    {
        _id = guid;
    }

    /// <summary>
    /// Amount of time that the worker process has been visible.
    /// </summary>
    public TimeSpan Elapsed => _timer.Elapsed;

    public static bool IsWorking
    {
        get
        {
            lock (WorkingMessages)
            {
                return WorkingMessages.Count > 0;
            }
        }
    }

    protected internal static ILogger<WorkingMessage>? Logger { get; internal set; }

    public bool Equals(WorkingMessage? other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return _id.Equals(other._id);
    }

    /// <summary>
    /// Detaches tokens so that IsWorkRunning stops matching, clears the list, and disposes every
    /// wait event and Trash entry. It sends no hide broadcast and raises no Hidden.
    /// </summary>
    public static void Cleanup()
    {
        try
        {
            lock (WorkingMessages)
            {
                foreach (var worker in WorkingMessages)
                {
                    worker._token = null;
                }

                WorkingMessages.Clear();

                // dispose all the wait events
                foreach (var waitEvent in WaitEvents)
                {
                    waitEvent.Value.Dispose();
                }
            }

            lock (Trash)
            {
                foreach (var msgState in Trash)
                {
                    msgState.Value.Dispose();
                }
                Trash.Clear();
            }
        }
        catch (ObjectDisposedException ex)
        {
            Logger?.LogWarning(ex, ex.Message);
            // Logs, then runs the whole cleanup again from the start.
            Cleanup();
        }
    }

    protected virtual void RaiseHidden()
    {
        Hidden?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sends a HideWorker message, but only if there aren't any other WorkerViewModels
    /// </summary>
    /// <param name="msg">message to hide</param>
    /// <returns>True, if the message was removed from the working messages</returns>
    public static bool Hide(WorkingMessage msg)
    {
        try
        {
            lock (WorkingMessages)
            {
                // Remove matches by Equals, so any message with the same id removes the worker.
                var wasHidden = WorkingMessages.Remove(msg);
                if (wasHidden)
                {
                    if (WaitEvents.ContainsKey(msg))
                    {
                        Logger?.LogDebug("Clearing wait event for '{Message}' {Id}", msg, msg._id);
                        // Setting the event before removing it releases anything waiting on this
                        // worker.
                        WaitEvents[msg].Set();
                        WaitEvents.Remove(msg);
                    }

                    // Only the last removal broadcasts. For example, Send(a), Send(b), Hide(a)
                    // sends nothing, and then Hide(b) sends the HideGuid message.
                    if (WorkingMessages.Count == 0)
                    {
                        Logger?.LogDebug("Hiding last worker message {Message} after {Elapsed} ms", msg,
                            msg._timer.ElapsedMilliseconds);
                        WeakReferenceMessenger.Default.Send(new WorkingMessage(HideGuid));
                        msg._timer.Stop();
                    }
                    else if (msg._timer.ElapsedMilliseconds > 6)
                    {
                        // Workers that are not the last one are logged only when they lived longer
                        // than 6 ms.
                        Logger?.LogDebug("Hiding worker message {Message} after {Elapsed} ms", msg, msg._timer.ElapsedMilliseconds);
                    }
                }

                return wasHidden;
            }
        }
        finally
        {
            // Runs on every call, even when the worker was absent or already hidden, and after the
            // lock is released, so Hidden handlers do not run under it.
            msg.RaiseHidden();
        }
    }

    public static bool IsWorkRunning(object token)
    {
        lock (WorkingMessages)
        {
            return WorkingMessages.Any(msg => token == msg._token);
        }
    }

    public static bool operator ==(WorkingMessage left, WorkingMessage right)
    {
        // Static object.Equals handles nulls before calling the override.
        return Equals(left, right);
    }

    public static bool operator !=(WorkingMessage left, WorkingMessage right)
    {
        return !Equals(left, right);
    }

    public static WorkingMessage Send([CallerMemberName] string? caller = null)
    {
        // The cast selects the token overload, so the calling member's name becomes the token.
        return Send((object?)caller);
    }

    /// <summary>
    /// Sets the WorkerViewModel to visible, only sends a ShowWorker message when the visibility
    /// is set to true.
    /// </summary>
    /// <param name="token">token identifying the work</param>
    public static WorkingMessage Send(object? token)
    {
        lock (WorkingMessages)
        {
            WorkingMessage? worker = null;
            // A null token never matches, so each Send(null) creates a separate worker.
            if (token != null)
            {
                foreach (var aWorker in WorkingMessages)
                {
                    if (aWorker._token == token)
                    {
                        worker = aWorker;
                        break;
                    }
                }
            }
            if (worker == null)
            {
                worker = new WorkingMessage(Guid.NewGuid())
                {
                    _token = token
                };
                WorkingMessages.Add(worker);

                // Only the change from zero to one worker broadcasts; later Sends just add
                // workers.
                if (WorkingMessages.Count == 1)
                {
                    Logger?.LogDebug("Showing worker message {Message}", worker);
                    WeakReferenceMessenger.Default.Send(new WorkingMessage());
                }
            }
            // A matched token returns the shared worker, so a single Hide removes it for every
            // caller that received it.
            return worker;
        }
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }
        if (ReferenceEquals(this, obj))
        {
            return true;
        }
        // Requires the exact type, so a subclass instance never equals a base instance.
        if (obj.GetType() != GetType())
        {
            return false;
        }
        return Equals((WorkingMessage)obj);
    }

    public override int GetHashCode()
    {
        return _id.GetHashCode();
    }

    public event EventHandler? Hidden;

    public bool Hide()
    {
        return Hide(this);
    }

    public override string ToString()
    {
        if (_toString == null)
        {
            // Takes the first six id characters plus either a string token as it is or another
            // token's type name. The result is cached, so later token changes do not show.
            _toString = _id.ToString().Substring(0, 6);
            if (_token != null)
            {
                _toString += " " + (_token is string ? _token?.ToString() : _token.GetType().Name);
            }
        }
        return _toString;
    }
}
