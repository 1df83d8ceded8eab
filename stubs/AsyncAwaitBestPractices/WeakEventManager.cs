// Stand-in for AsyncAwaitBestPractices' WeakEventManager: keeps event handlers through weak references to their targets.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AsyncAwaitBestPractices;

/// <summary>Weak event manager for handlers of any delegate type.</summary>
public class WeakEventManager
{
    private readonly WeakEventStore _store = new();

    public void AddEventHandler(Delegate? handler, [CallerMemberName] string eventName = "")
    {
        ArgumentNullException.ThrowIfNull(handler);
        _store.Add(eventName, handler);
    }

    public void RemoveEventHandler(Delegate? handler, [CallerMemberName] string eventName = "")
    {
        ArgumentNullException.ThrowIfNull(handler);
        _store.Remove(eventName, handler);
    }

    /// <summary>Calls every live handler of <paramref name="eventName"/> with (sender, eventArgs).</summary>
    public void RaiseEvent(object? sender, object? eventArgs, string eventName)
        => _store.Raise(eventName, sender, eventArgs);

    /// <summary>Calls every live parameterless handler (<see cref="Action"/>) of <paramref name="eventName"/>.</summary>
    public void RaiseEvent(string eventName) => _store.Raise(eventName, null, null);
}

/// <summary>Weak event manager for <see cref="EventHandler{TEventArgs}"/> and <see cref="Action{T}"/> handlers.</summary>
public class WeakEventManager<TEventArgs>
{
    private readonly WeakEventStore _store = new();

    public void AddEventHandler(EventHandler<TEventArgs>? handler, [CallerMemberName] string eventName = "")
    {
        ArgumentNullException.ThrowIfNull(handler);
        _store.Add(eventName, handler);
    }

    public void AddEventHandler(Action<TEventArgs>? action, [CallerMemberName] string eventName = "")
    {
        ArgumentNullException.ThrowIfNull(action);
        _store.Add(eventName, action);
    }

    public void RemoveEventHandler(EventHandler<TEventArgs>? handler, [CallerMemberName] string eventName = "")
    {
        ArgumentNullException.ThrowIfNull(handler);
        _store.Remove(eventName, handler);
    }

    public void RemoveEventHandler(Action<TEventArgs>? action, [CallerMemberName] string eventName = "")
    {
        ArgumentNullException.ThrowIfNull(action);
        _store.Remove(eventName, action);
    }

    public void RaiseEvent(object? sender, TEventArgs eventArgs, string eventName)
        => _store.Raise(eventName, sender, eventArgs);

    public void RaiseEvent(TEventArgs eventArgs, string eventName)
        => _store.Raise(eventName, null, eventArgs);
}

/// <summary>Handlers by event name; a handler's target is held weakly, so a collected subscriber drops out.</summary>
internal sealed class WeakEventStore
{
    private readonly Dictionary<string, List<Subscription>> _handlers = new();

    public void Add(string eventName, Delegate handler)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventName);
        lock (_handlers)
        {
            if (!_handlers.TryGetValue(eventName, out var list))
                _handlers[eventName] = list = new List<Subscription>();

            foreach (var single in handler.GetInvocationList())
                list.Add(new Subscription(single.Target is null ? null : new WeakReference(single.Target), single.Method));
        }
    }

    public void Remove(string eventName, Delegate handler)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventName);
        lock (_handlers)
        {
            if (!_handlers.TryGetValue(eventName, out var list))
                return;

            foreach (var single in handler.GetInvocationList())
            {
                var index = list.FindIndex(s => s.Method == single.Method && ReferenceEquals(s.Target?.Target, single.Target));
                if (index >= 0)
                    list.RemoveAt(index);
            }

            if (list.Count == 0)
                _handlers.Remove(eventName);
        }
    }

    public void Raise(string eventName, object? sender, object? eventArgs)
    {
        var toCall = new List<(object? Target, MethodInfo Method)>();
        lock (_handlers)
        {
            if (!_handlers.TryGetValue(eventName, out var list))
                return;

            // Subscriptions whose target was collected are dropped here.
            list.RemoveAll(s => s.Target is not null && !s.Target.IsAlive);
            foreach (var s in list)
            {
                var target = s.Target?.Target;
                if (s.Target is null || target is not null)
                    toCall.Add((target, s.Method));
            }
        }

        foreach (var (target, method) in toCall)
        {
            var arguments = method.GetParameters().Length switch
            {
                0 => Array.Empty<object?>(),
                1 => new[] { eventArgs },
                _ => new[] { sender, eventArgs }
            };

            try
            {
                method.Invoke(target, arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }

    private sealed record Subscription(WeakReference? Target, MethodInfo Method);
}
