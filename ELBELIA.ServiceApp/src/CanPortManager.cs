/*
 * Shares one lazily created CAN port among callers through handles that count its users. GetPort
 * stops the release timer, creates the port if none exists, records a new handle under the lock
 * and opens the port outside it. Disposing a handle removes it from the list, and when the list
 * becomes empty a one-shot timer starts. When the timer fires and still no handles are
 * outstanding, the port is detached and disposed in the background. ClosePort skips the delay: it
 * forgets every handle and disposes the port at once. All reads and writes of the port and handle
 * list go through one lock object.
 */
using AsyncAwaitBestPractices;

using ELBELIA.Devices;
using ELBELIA.Devices.CAN;

using DorneBex.Core;
using DorneBex.Core.IO.Ports;

using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp;

[Injectable<ICanPortManager>(InjectAs.ForwardSingleton)]
[Injectable(InjectAs.Singleton)]
public class CanPortManager : ICanPortManager
{
    private readonly object _lock;
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly List<PortHandle> _outstandingHandles;
    /// <summary>
    /// AutoReset is false, so each Start yields at most one Elapsed; the timer is restarted only
    /// when the handle list empties again.
    /// </summary>
    private readonly System.Timers.Timer _releaseTimer;
    private readonly VcgSerialPortProvider _serialPortProvider;

    /// <summary>
    /// Null until the first GetPort, and null again after a release or ClosePort, so the next
    /// GetPort builds a fresh port.
    /// </summary>
    private ICanPort? _port;

    /// <summary>
    /// Chains to the other constructor with a 500 ms release delay, then wraps the named port
    /// provider that CreatePort passes to every new port.
    /// </summary>
    public CanPortManager(INamedSerialPortProvider serialPortProvider, ILoggerFactory loggerFactory)
        : this(TimeSpan.FromMilliseconds(500), loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(serialPortProvider);
        _serialPortProvider = new VcgSerialPortProvider(serialPortProvider, loggerFactory.CreateLogger<VcgSerialPortProvider>());
    }

    public CanPortManager(TimeSpan releaseTime, ILoggerFactory loggerFactory)
    {
        _lock = new object();
        _outstandingHandles = new List<PortHandle>();
        _releaseTimer = new System.Timers.Timer(releaseTime.TotalMilliseconds) { AutoReset = false };
        _releaseTimer.Elapsed += ReleaseTimerElapsed;
        ReleaseTime = releaseTime;
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<CanPortManager>();
    }



    public TimeSpan ReleaseTime { get; }

    public async Task<PortHandle> GetPort()
    {
        PortHandle handle;

        lock (_lock)
        {
            // Stopping the timer before handing out a handle keeps a pending release from
            // disposing a port that is about to be used again.
            _releaseTimer.Stop();
            handle = new PortHandle(GetPortInternal(), ReleaseHandle);
            _outstandingHandles.Add(handle);
        }

        // Opening happens after the lock is left, because an await cannot run inside a lock block.
        if (!handle.Port.IsOpen)
        {
            await handle.Port.Open();
        }

        return handle;
    }

    /// <summary>
    /// Disposes the current port immediately, whatever handles are still held.
    /// </summary>
    public async Task ClosePort()
    {
        ICanPort? port;

        lock (_lock)
        {
            _releaseTimer.Stop();
            _outstandingHandles.Clear();
            port = _port;
            _port = null;
        }

        if (port is not null)
        {
            await port.DisposeAsync()
                .ConfigureAwait(false);
        }
    }

    private ICanPort CreatePort()
    {
        return new SerialCanPort(
            new DefaultCanPortDetector(),
            _serialPortProvider,
            _loggerFactory,
            null);
    }

    private ICanPort GetPortInternal()
    {
        if (_port is null)
        {
            _port = CreatePort();
            _logger.LogDebug("Creating port.");
        }

        return _port;
    }

    private void ReleaseHandle(PortHandle handle)
    {
        lock (_lock)
        {
            _outstandingHandles.Remove(handle);

            // Only the last release arms the timer; with the 500 ms default the port is disposed
            // 500 ms after the final Dispose unless GetPort runs first.
            if (!_outstandingHandles.Any())
            {
                _releaseTimer.Start();
            }
        }
    }

    private void ReleaseTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        ICanPort? portToRelease = null;

        lock (_lock)
        {
            // Outstanding handles are checked because GetPort may have taken a handle after Elapsed
            // was already queued; an outstanding handle means the port is back in use.
            if (!_outstandingHandles.Any())
            {
                portToRelease = _port;
                _port = null;
            }
        }
        _logger.LogDebug("Releasing port.");
        if (portToRelease is not null)
        {
            // The Elapsed handler is synchronous, so disposal is started without being awaited.
            portToRelease.DisposeAsync()
                .SafeFireAndForget();
        }
    }
}

/// <summary>
/// Ties a port to the manager's release callback; Dispose is how a caller hands its use of the port
/// back.
/// </summary>
public class PortHandle : IDisposable
{
    private readonly Action<PortHandle> _releaseAction;

    public PortHandle(ICanPort port, Action<PortHandle> releaseAction)
    {
        _releaseAction = releaseAction;
        Port = port;
    }

    public ICanPort Port { get; }

    public void Dispose()
    {
        _releaseAction?.Invoke(this);
    }
}
