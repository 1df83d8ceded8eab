/*
 * Follows NMT heartbeat frames from one module node and lets callers await them. ProcessReply
 * filters frames by sender and packet type, records the first data byte as the node state and
 * signals an auto-reset event. The two AwaitNext overloads wait on that event: one waits for any
 * next heartbeat, the other waits until a given state is seen within one shared time budget.
 */
using System.Diagnostics;
using DotNext.Threading;
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp.Commands;

public class HeartbeatCommand : ServiceVCGCommand
{
    private readonly AsyncAutoResetEvent _heartbeatEvent;

    public HeartbeatCommand(ModuleInterface module, ILoggerFactory loggerFactory) : base(1, module, loggerFactory)
    {
        ReceiverNodeId = module.Address;
        _heartbeatEvent = new AsyncAutoResetEvent(false);
    }

    public override bool IsHandler => true;

    public override CanData SendData { get; }

    public NodeState State { get; private set; }

    protected override CanCommandType Type => CanCommandType.Normal;

    /// <summary>
    /// Returns false rather than throwing when no heartbeat arrives before the timeout.
    /// </summary>
    public async Task<bool> AwaitNext(TimeSpan timeout)
    {
        using var tokenSource = new CancellationTokenSource(timeout);
        try
        {
            await _heartbeatEvent.WaitAsync(tokenSource.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public async Task<bool> AwaitNext(NodeState state, TimeSpan timeout)
    {
        var timer = Stopwatch.StartNew();

        do
        {
            Logger.LogDebug("State: {0}, Target: {1}, Elapsed: {2}.",State, state, timer.Elapsed);
            var elapsed = timer.Elapsed;
            if (elapsed >= timeout)
            {
                return false;
            }

            // The remaining budget is worked out again on each pass. For example, a 5000 ms
            // timeout with 1200 ms elapsed leaves 3800 ms for the next wait.
            using var timeoutTokenSource = new CancellationTokenSource(timeout - elapsed);

            await _heartbeatEvent.WaitAsync(timeoutTokenSource.Token);
        } while (State != state);

        return true;
    }

    public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (args.Data.Sender != ReceiverNodeId)
            return ValueTask.CompletedTask;
        if (args.Data.PacketType != PacketType.Nmt)
            return ValueTask.CompletedTask;
        if (args.Data.Data.Length < 1)
            return ValueTask.CompletedTask;
        // Frames with no data bytes were rejected above, so reading byte 0 is in range.
        State = (NodeState)args.Data.Data[0];

        _heartbeatEvent.Set();
        Logger.LogDebug("Heartbeat: {0}.",State);

        return ValueTask.CompletedTask;
    }
}
