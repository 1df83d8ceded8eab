/*
 * Base for commands that push PDO data to a receiver node on a repeating interval and expect no
 * reply. StartSending issues one send with the stored timeout and then restores the interval
 * captured at construction. StopSending clears that interval, and a command timeout calls
 * StopSending before the base timeout handling runs. Incoming replies are ignored.
 */
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

public abstract class RpdoCommand : VCGCommand, IDisposable
{
    protected RpdoCommand(int commandKey, IVCGCommunication device, byte receiverNodeId, byte pdoIndex, int cyclicSendInterval,
        int timeout, ILoggerFactory loggerFactory) : base(commandKey, device, loggerFactory)
    {
        PdoIndex = pdoIndex;
        ReceiverNodeId = receiverNodeId;
        // Kept apart from the active interval so StartSending can restore it after StopSending or
        // a timeout has cleared it.
        OriginalCyclicSendInterval = cyclicSendInterval;
        Timeout = timeout;
    }

    public int OriginalCyclicSendInterval { get; }

    public byte PdoIndex { get; }

    public CanData LastSentData { get; protected set; }

    #region Overrides of CommandBase

    protected override CanCommandType Type => CanCommandType.NoReply;

    #endregion
    #region Overrides of VCGCommand

    public override bool IsHandler => false;

    protected override void OnCommandTimeout()
    {
        // Clearing the interval first means it is already null by the time the base timeout
        // handling runs.
        StopSending();
        base.OnCommandTimeout();
    }

    public override ValueTask ProcessReply(CanDataReceivedEventArgs args) => ValueTask.CompletedTask;

    #endregion
    #region Implementation of IDisposable

    public abstract void Dispose();

    #endregion
    #region Public methods

    public virtual Task StartSending()
    {
        var result = Send(false, CanCommandType.Normal, SendData, Timeout);
        // The send is not awaited, so the interval is restored on every start even while that
        // first send's task is still pending.
        CyclicalSendInterval = OriginalCyclicSendInterval;
        return result;
    }

    public virtual void StopSending()
    {
        CyclicalSendInterval = null;
    }

    #endregion
}
