/*
 * Emulates a two-position actuator as a state machine. Open, Close and Cycle commands move it
 * through a timed Opening or Closing state into the opposite rest state. The control loop waits
 * for commands only while at rest. There it signals readiness and sets a wait handle, and it
 * clears the handle as soon as a transition starts. A Cycle flips the actuator, holds the new rest
 * state for OpenStateTime milliseconds and then flips it back without a further command.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Emulator.H2;

public class ActuatorController : StateMachine<VCGActuatorState, ActuatorCommand>
{
    /// <summary>
    /// Starts unset. It is set each time the loop reaches a rest state and reset when a transition
    /// begins, so waiters on it block while the actuator is moving.
    /// </summary>
    private readonly ManualResetEvent _actuationCompleteEvent = new(false);

    public ActuatorController(
        byte vcgActuatorId,
        int openTransitionTime,
        int closeTransitionTime,
        ILoggerFactory loggerFactory,
        VCGActuatorState initialState = VCGActuatorState.Open
    ) : base(initialState, loggerFactory)
    {
        VCGActuatorId = vcgActuatorId;
        OpenTransitionTime = openTransitionTime;
        CloseTransitionTime = closeTransitionTime;
    }

    public WaitHandle ActuationCompleteWaitHandle => _actuationCompleteEvent;
    public int CloseTransitionTime { get; set; }
    /// <summary>
    /// True while the second half of a cycle is still due; the loop then toggles on a timer instead
    /// of waiting for a command.
    /// </summary>
    public bool CyclePending { get; private set; }
    public int OpenStateTime { get; set; }
    public int OpenTransitionTime { get; set; }
    public byte VCGActuatorId { get; set; }

    public Task Close()
    {
        return SendCommand(ActuatorCommand.Close);
    }

    public Task Cycle(int openStateTime)
    {
        // Stored before the command is sent so the control loop reads this hold time when it
        // handles the Cycle.
        OpenStateTime = openStateTime;
        return SendCommand(ActuatorCommand.Cycle);
    }

    public Task Open()
    {
        return SendCommand(ActuatorCommand.Open);
    }

    protected override async Task ControlTask(CancellationToken cancellationToken, ControlReadySignal controlSignal)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            switch (State)
            {
                case VCGActuatorState.Close:
                    // The waiter is registered before readiness is signalled so a command sent
                    // right after that is not missed; only Open or Cycle match it while closed.
                    var nextCommandTask = WaitAnyCommand(
                        cancellationToken,
                        ActuatorCommand.Open,
                        ActuatorCommand.Cycle
                    );
                    controlSignal.SignalReadiness();
                    _actuationCompleteEvent.Set();
                    ActuatorCommand nextCommand;
                    // Worked trace: a Cycle received while Open sets CyclePending, so after
                    // Closing the loop arrives here, waits OpenStateTime, gets Open from
                    // ToggleStateAfterTime and reopens.
                    if (CyclePending)
                        nextCommand = await ToggleStateAfterTime(OpenStateTime);
                    else
                        nextCommand = await nextCommandTask;
                    // Only a Cycle sets the flag; the Open returned by the timed toggle clears it,
                    // which ends the cycle after one return trip.
                    CyclePending = nextCommand == ActuatorCommand.Cycle;
                    State = VCGActuatorState.Opening;
                    _actuationCompleteEvent.Reset();
                    break;
                case VCGActuatorState.Open:
                    var nextOpenCommandTask = WaitAnyCommand(
                        cancellationToken,
                        ActuatorCommand.Close,
                        ActuatorCommand.Cycle
                    );
                    controlSignal.SignalReadiness();
                    _actuationCompleteEvent.Set();
                    ActuatorCommand nextOpenCommand;
                    if (CyclePending)
                        nextOpenCommand = await ToggleStateAfterTime(OpenStateTime);
                    else
                        nextOpenCommand = await nextOpenCommandTask;
                    CyclePending = nextOpenCommand == ActuatorCommand.Cycle;
                    State = VCGActuatorState.Closing;
                    _actuationCompleteEvent.Reset();
                    break;
                case VCGActuatorState.Closing:
                    await Task.Delay(CloseTransitionTime, cancellationToken);
                    State = VCGActuatorState.Close;
                    break;
                case VCGActuatorState.Opening:
                    await Task.Delay(OpenTransitionTime, cancellationToken);
                    State = VCGActuatorState.Open;
                    break;
                // The loop itself never moves into these states; starting in one, for example
                // through initialState, throws and ends the control task.
                case VCGActuatorState.Unknown:
                case VCGActuatorState.OpenFail:
                case VCGActuatorState.CloseFail:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// The command is chosen from the state at the call, before the delay; a transition state maps
    /// like the rest state it leads to, so Closing gives Open.
    /// </summary>
    private async Task<ActuatorCommand> ToggleStateAfterTime(int delay)
    {
        var command = State switch
        {
            VCGActuatorState.Close => ActuatorCommand.Open,
            VCGActuatorState.Open => ActuatorCommand.Close,
            VCGActuatorState.Closing => ActuatorCommand.Open,
            VCGActuatorState.Opening => ActuatorCommand.Close,
            VCGActuatorState.Unknown => throw new NotImplementedException(),
            VCGActuatorState.OpenFail => throw new NotImplementedException(),
            VCGActuatorState.CloseFail => throw new NotImplementedException(),
            _ => throw new InvalidOperationException("Invalid Actuator State")
        };
        await Task.Delay(delay);
        return command;
    }
}

public static class ActuatorControllerExtensions
{
    /// <summary>
    /// A null controller yields an already completed task instead of throwing, so optional
    /// actuators need no null check.
    /// </summary>
    public static Task TryClose(this ActuatorController controller)
    {
        return controller == null ? Task.CompletedTask : controller.Close();
    }

    public static Task TryOpen(this ActuatorController controller)
    {
        return controller == null ? Task.CompletedTask : controller.Open();
    }
}
