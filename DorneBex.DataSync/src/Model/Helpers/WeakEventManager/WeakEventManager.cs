using System.Reflection;

namespace DorneBex.DataSync.Model.Helpers.WeakEventManager;

/// <summary>
/// Keeps event handlers under a name, holding each handler's target through a weak reference so a
/// listener that is no longer used can be collected without unsubscribing. Handlers of collected
/// targets are dropped when next seen.
/// </summary>
internal class WeakEventManager
{
    private readonly Dictionary<string, List<Subscription>> _subscriptions = new();

    private sealed record Subscription(WeakReference? Target, MethodInfo Method)
    {
        public bool IsAlive => Target == null || Target.IsAlive;
    }

    /// <summary>
    /// The number of handlers whose targets are still alive, under every name.
    /// </summary>
    public int HandlerCount
    {
        get
        {
            lock (_subscriptions)
            {
                Prune();
                return _subscriptions.Values.Sum(list => list.Count);
            }
        }
    }

    public void AddEventHandler(Delegate handler, string eventName)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_subscriptions)
        {
            if (!_subscriptions.TryGetValue(eventName, out var list))
            {
                _subscriptions[eventName] = list = new List<Subscription>();
            }

            foreach (var single in handler.GetInvocationList())
            {
                list.Add(new Subscription(single.Target == null ? null : new WeakReference(single.Target), single.Method));
            }
        }
    }

    /// <summary>
    /// Removes one registration of the handler under the name.
    /// </summary>
    public void RemoveEventHandler(Delegate handler, string eventName)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_subscriptions)
        {
            if (!_subscriptions.TryGetValue(eventName, out var list))
                return;

            foreach (var single in handler.GetInvocationList())
            {
                var index = list.FindIndex(s => s.Method == single.Method && ReferenceEquals(s.Target?.Target, single.Target));
                if (index >= 0)
                    list.RemoveAt(index);
            }

            if (list.Count == 0)
                _subscriptions.Remove(eventName);
        }
    }

    /// <summary>
    /// Removes every handler under the name.
    /// </summary>
    public void RemoveEventHandler(string eventName)
    {
        lock (_subscriptions)
        {
            _subscriptions.Remove(eventName);
        }
    }

    /// <summary>
    /// Calls each live handler under the name with the sender and arguments.
    /// </summary>
    /// <exception cref="InvalidHandleEventException">A handler does not take (sender, arguments).</exception>
    public void RaiseEvent(object? sender, object? eventArgs, string eventName)
    {
        List<(object? Target, MethodInfo Method)> toCall;
        lock (_subscriptions)
        {
            Prune();
            if (!_subscriptions.TryGetValue(eventName, out var list))
                return;
            toCall = list.Select(s => (s.Target?.Target, s.Method)).ToList();
        }

        foreach (var (target, method) in toCall)
        {
            if (target == null && !method.IsStatic)
                continue;

            try
            {
                method.Invoke(target, [sender, eventArgs]);
            }
            catch (TargetParameterCountException ex)
            {
                throw new InvalidHandleEventException($"Handler {method.Name} for {eventName} does not take a sender and event arguments", ex);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    private void Prune()
    {
        foreach (var name in _subscriptions.Keys.ToList())
        {
            var list = _subscriptions[name];
            list.RemoveAll(s => !s.IsAlive);
            if (list.Count == 0)
                _subscriptions.Remove(name);
        }
    }
}
