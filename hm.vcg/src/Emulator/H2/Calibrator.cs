/*
 * Base for emulated calibration routines that consume raw command frames, where byte 1 of a frame
 * is the command code and 0xFF means abort. The sealed control task runs the derived RunCalibrator
 * and then CompleteCalibration. A cancellation or abort marks the state aborted and skips
 * completion. The finally block then resets the gateway's calibration state to zero and clears its
 * active calibrator. The wait helpers filter frames by code and turn cancellation or an abort
 * frame into one private exception that the control task catches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Core;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Emulator.H2;

public abstract class Calibrator : CommandProcessor<byte[]>
{
    public const byte CommandAbort = 0xFF;
    protected const byte StateAborted = 0xFF;
    protected const byte StatusSuccess = 0x00;

    private byte _calibrationState;
    private byte _calibrationStatus;
    
    protected Calibrator(EmulatedGatewayModule gateway, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        Gateway = gateway;
    }

    public event EventHandler<ValueChangedEventArgs<byte>> CalibrationStateChanged;
    public event EventHandler<ValueChangedEventArgs<byte>> CalibrationStatusChanged;
    
    public abstract CalibrationMode CalibrationMode { get; }
    /// <summary>
    /// Raises CalibrationStateChanged with the new and then the old value, only when the value
    /// actually changes; CalibrationStatus below works the same way.
    /// </summary>
    public byte CalibrationState
    {
        get => _calibrationState;
        set
        {
            if (_calibrationState == value) return;
            var oldValue = _calibrationState;
            _calibrationState = value;
            CalibrationStateChanged?.Invoke(this, new ValueChangedEventArgs<byte>(value, oldValue));
        }
    }
    public byte CalibrationStatus
    {
        get => _calibrationStatus;
        set
        {
            if (_calibrationStatus == value) return;
            var oldValue = _calibrationStatus;
            _calibrationStatus = value;
            CalibrationStatusChanged?.Invoke(this, new ValueChangedEventArgs<byte>(value, oldValue));
        }
    }
    protected EmulatedGatewayModule Gateway { get; }
    
    protected virtual Task CompleteCalibration() => Task.CompletedTask;

    protected sealed override async Task ControlTask(CancellationToken cancellationToken, ControlReadySignal controlSignal)
    {
        try
        {
            await RunCalibrator(cancellationToken, controlSignal);
            await CompleteCalibration();
        }
        catch (Exception ex) when (ex is OperationCanceledException or AbortException)
        {
            // Other exceptions propagate after the finally block has run.
            CalibrationState = StateAborted;
            return;
        }
        finally
        {
            // reset mission and interface to go back to normal operation 
            await Gateway.UpdateCalibrationState(0);
            Gateway.ClearActiveCalibrator();
        }
    }

    protected abstract Task RunCalibrator(CancellationToken cancellationToken, ControlReadySignal controlSignal);

    /// <summary>
    /// Frames whose code is not listed are discarded and the wait repeats; each frame needs at
    /// least two bytes. Example: expecting {0x01, 0xFF}, a frame with code 0x02 is dropped.
    /// </summary>
    protected async Task<byte[]> ExpectCommand(IReadOnlyList<byte> commandBytes, CancellationToken cancellationToken)
    {
        byte[] command;

        do
        {
            command = await WaitCommand(cancellationToken);
            // Ends the loop once cancelled even when a frame was delivered.
            cancellationToken.ThrowIfCancellationRequested();
        } while (!commandBytes.Contains(command[1]));

        return command;
    }

    protected async Task<byte[]> WaitCommandOrAbort(byte commandByte, CancellationToken cancellationToken)
    {
        try
        {
            // An abort frame, cancellation after the wait, or an OperationCanceledException from
            // the wait all surface as AbortException, so callers handle one exception type.
            var command = await ExpectCommand(new[] { commandByte, CommandAbort }, cancellationToken);

            if (command[1] == CommandAbort || cancellationToken.IsCancellationRequested)
                throw new AbortException();

            return command;
        }
        catch (OperationCanceledException ex)
        {
            throw new AbortException("Calibration was cancelled", ex);
        }
    }

    /// <summary>
    /// Accepts a frame with any code, but still treats code 0xFF as an abort.
    /// </summary>
    protected async Task<byte[]> WaitCommandOrAbort(CancellationToken cancellationToken)
    {
        try
        {
            var command = await WaitCommand(cancellationToken);

            if (command[1] == CommandAbort || cancellationToken.IsCancellationRequested)
                throw new AbortException();

            return command;
        }
        catch (OperationCanceledException ex)
        {
            throw new AbortException("Calibration was cancelled", ex);
        }
    }

    private sealed class AbortException : Exception
    {
        public AbortException() : base("Calibration was aborted") { }

        public AbortException(string message, Exception innerException) : base(message, innerException) { }
    }
}
