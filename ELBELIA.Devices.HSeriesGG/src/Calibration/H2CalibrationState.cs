/*
 * Base for the H2 calibration states. It holds the grain gage and provides Wait, which suspends a
 * state's Transition until the gage's calibration handler reports a chosen state. Wait subscribes
 * to CalibrationStateChanged, checks the current state at once, and races the completion against a
 * timeout. It returns null on success and otherwise a CalibrationStateTransition describing the
 * error.
 */
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.HSeriesGG.Calibration;

public abstract class H2CalibrationState : Alta.Calibration.CalibrationState
{
    /// <summary>
    ///     Creates a new instance
    /// </summary>
    /// <param name="grainGage"></param>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="grainGage" /> is null
    /// </exception>
    protected H2CalibrationState(IH2GrainGage grainGage, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        GrainGage = grainGage ?? throw new ArgumentNullException(nameof(grainGage));
    }

    /// <summary>
    /// Takes the gage and logger factory from an earlier state, so the next state shares both.
    /// </summary>
    protected H2CalibrationState(H2CalibrationState previous)
        : this(previous.GrainGage, previous.LoggerFactory)
    {
    }

    /// <summary>
    ///     The grain gage
    /// </summary>
    public IH2GrainGage GrainGage { get; }

    /// <summary>
    /// The timeout is in milliseconds (25000 is 25 s) and is used both by the TimeoutProvider and
    /// by WithTimeout.
    /// </summary>
    public async Task<Alta.Calibration.CalibrationStateTransition> Wait(
        CalibrationCommands.State stateToAwait,
        string timeoutMessage,
        System.Threading.CancellationToken cancellationToken,
        int timeout = 25000)
    {
        var handler = GrainGage.Commands.Calibration;
        var completion = new TaskCompletionSource<Alta.Calibration.CalibrationStateTransition>();

        // Disposed when Wait returns; Start is called with the same timeout just before the await.
        using var timeoutEvent = new TimeoutProvider();
        GrainGage.Commands.H2StateInfo.RegisterHaltDependencies(timeoutEvent);

        // Register a handler
        handler.CalibrationStateChanged += CalibrationStateHandler;
        // Subscribing first and then calling the handler by hand with the current state means a
        // gage that has already reached stateToAwait completes at once instead of timing out.
        CalibrationStateHandler(null, new ValueChangedEventArgs<CalibrationCommands.State>(handler.CalibrationState, CalibrationCommands.State.None));

        try
        {
            timeoutEvent.Start(timeout);
            // The result is null when the target state arrived with a Success status.
            return await completion.Task.WithTimeout(TimeSpan.FromMilliseconds(timeout), cancellationToken);
        }
        catch (TimeoutException tex)
        {
            Logger.LogWarning("Timeout waiting for calibration state: {State}. Current state: {CalibrationState}", stateToAwait, handler.CalibrationState);
            return new Alta.Calibration.CalibrationStateTransition(timeoutMessage, tex);
        }
        finally
        {
            // Unsubscribes on every exit path, so handlers do not pile up on the shared
            // calibration handler across calls.
            handler.CalibrationStateChanged -= CalibrationStateHandler;
        }

        void CalibrationStateHandler(object? sender, ValueChangedEventArgs<CalibrationCommands.State> args)
        {
            // Changes to any other state are ignored; only the awaited state resolves the wait.
            if (args.NewValue != stateToAwait) { return; }

            Alta.Calibration.CalibrationStateTransition? rv = null;
            // Reaching the state is not enough: unless the status is Success, the result is an
            // error transition that includes the display status.
            if (handler.CalibrationStatus != CalibrationCommands.Status.Success)
            {
                rv = new Alta.Calibration.CalibrationStateTransition(
                    string.Format(Properties.Resource.H2CalibrationState_Wait_Calibration_failed_with_error___0_, handler.CalibrationDisplayStatus),
                    new DeviceCommandException(Properties.Resource.H2CalibrationState_Wait_Calibration_Failed));
            }
            // TrySetResult lets repeated events pass harmlessly, because only the first result is
            // kept.
            completion.TrySetResult(rv);

        }
    }
}
