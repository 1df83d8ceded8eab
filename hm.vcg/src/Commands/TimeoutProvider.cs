/*
 * Runs a one-shot millisecond timeout that raises TimeoutOccurred once and pauses while any
 * registered dependency reports itself halted. Start arms a Timer, and each dependency's
 * IsHaltedChanged event re-checks the halt state. On pause, that check disposes the timer and
 * banks the unused time. On resume, it calls Start again with the banked remainder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;

namespace ELBELIA.Devices.VCG.Commands;

public class TimeoutProvider : IDisposable
{
    private readonly List<TimeoutDependency> _timeoutDependencies = [];

    /// <summary>
    /// Last halt state acted on, so InvalidateIsTimeoutHalted only does work when the state
    /// changes.
    /// </summary>
    private bool _isTimeoutHalted;

    private int _remainingTimeout;
    private DateTime _timeoutStart;

    private Timer? _watchdog;
    public bool IsRunning { get; private set; }
    public int Timeout { get; private set; }

    public void Dispose()
    {
        _watchdog?.Dispose();
        IsRunning = false;
    }

    public event EventHandler? TimeoutOccurred;

    public void AddDependency(TimeoutDependency dep)
    {
        _timeoutDependencies.Add(dep);
        dep.IsHaltedChanged += OnTimeoutDependencyIsHaltedChanged;
    }

    public void AddDependency(DeviceProperty property, Predicate<DeviceProperty> expression)
    {
        AddDependency(new DevicePropertyTimeoutDependency(property, expression));
    }

    public void AddDependency<T>(DeviceProperty<T> property, Predicate<T> expression)
    {
        // Wraps the typed predicate so that it receives the property's Value rather than the
        // property itself.
        AddDependency(new DevicePropertyTimeoutDependency<T>(property, prop => expression(prop.Value!)));
    }

    /// <summary>
    /// A timeout of zero or less raises TimeoutOccurred synchronously on the caller's thread
    /// instead of arming the timer. The timer's infinite period makes it fire once. The closing
    /// check pauses it at once if a dependency is already halted.
    /// </summary>
    public void Start(int timeout)
    {
        _timeoutStart = DateTime.Now;
        _remainingTimeout = Timeout = timeout;
        if (timeout > 0)
        {
            Stop();
            _watchdog = new Timer(OnTimeout, timeout, timeout, System.Threading.Timeout.Infinite);
            IsRunning = true;
            InvalidateIsTimeoutHalted();
        }
        else
        {
            Stop();
            RaiseTimeoutOccurred();
        }
    }

    public void Stop()
    {
        // Reuses Dispose to drop the timer and clear IsRunning, so Start can arm a fresh one
        // afterwards.
        Dispose();
        _isTimeoutHalted = false;
    }

    private void InvalidateIsTimeoutHalted()
    {
        if (!IsRunning) return;
        var isTimeoutHalted = _timeoutDependencies.Any(dep => dep.IsHalted);
        if (isTimeoutHalted == _isTimeoutHalted) return;
        if (isTimeoutHalted)
        {
            _watchdog?.Dispose();
            // Deducts the time since the last start, so 5000 ms left with 2000 ms elapsed leaves
            // 3000 ms. Math.Max keeps the result from going below zero.
            _remainingTimeout = (int)Math.Max(_remainingTimeout - DateTime.Now.Subtract(_timeoutStart).TotalMilliseconds, 0);
        }
        else
        {
            _timeoutStart = DateTime.Now;
            // Restarting also sets Timeout to the remainder, and a remainder of 0 raises
            // TimeoutOccurred at once.
            Start(_remainingTimeout);
        }

        _isTimeoutHalted = isTimeoutHalted;
    }

    private void OnTimeout(object? state)
    {
        // Ignores a callback that fires after Stop has already cleared IsRunning.
        if (!IsRunning) return;
        IsRunning = false;
        RaiseTimeoutOccurred();
    }

    private void OnTimeoutDependencyIsHaltedChanged(object? sender, ValueChangedEventArgs<bool> e)
    {
        InvalidateIsTimeoutHalted();
    }

    private void RaiseTimeoutOccurred()
    {
        TimeoutOccurred?.Invoke(this, EventArgs.Empty);
    }
}
