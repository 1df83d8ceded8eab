using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

/// <summary>
///     A PDO command for parsing error data from a gateway.
/// </summary>
public class GatewayErrorPdoCommand : VCGCommand
{
    /// <summary>
    ///     Constructor for the GatewayErrorPdoCommand.
    /// </summary>
    /// <param name="module"> The module associated with this command. </param>
    /// <param name="loggerFactory"> A logger factory. </param>
    /// <param name="address"> The address associated with this command. </param>
    public GatewayErrorPdoCommand(IVCGCommunication module, ILoggerFactory loggerFactory, byte address = 0x32)
        : base(
            VCG.GetKernelCommandKey(address, VCG.ErrorPdoBase), module, loggerFactory)
    {
        ReceiverNodeId = address;
        ErrorIdList = new List<VcgErrors>();
        PendingErrorIdList = new List<VcgErrors>();
    }

    /// <summary>
    ///     Flag indicating that this command is a listening command.
    /// </summary>
    public override bool IsHandler => true;

    /// <summary>
    ///     Data to be sent
    /// </summary>
    public override CanData SendData => throw new InvalidOperationException();

    /// <summary>
    ///     A set of pending error ids that have not been confirmed.
    /// </summary>
    protected internal List<VcgErrors> PendingErrorIdList { get; }

    /// <summary>
    ///     The type of command.
    /// </summary>
    protected override CanCommandType Type => 0;

    /// <summary>
    ///     A list of confirmed error ids.
    /// </summary>
    internal List<VcgErrors> ErrorIdList { get; private set; }

    /// <summary>
    ///     Event handler for when the an error is cleared.
    /// </summary>
    public event EventHandler<ErrorPdoEventArgs>? ErrorCleared;

    /// <summary>
    ///     Event handler for when the an error is set.
    /// </summary>
    public event EventHandler<ErrorPdoEventArgs>? ErrorSet;

    /// <inheritdoc />
    public override async ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        // Earlier handlers win; only unhandled CANopen Gateway3 frames are read.
        if (args.Handled) return;
        if (!args.Data.IsCanOpen) return;
        if (args.Data.PacketType != PacketType.ErrorPdo) return;
        var canData = args.Data;
        // Byte 0 is the frame's index within one report, byte 1 the gateway's total error count;
        // each frame carries up to three 16-bit error ids at offsets 2, 4 and 6.
        var messageNumber = canData.Data[0];
        var errorCount = canData.Data[1];

        if (errorCount > 0)
            Logger.LogDebug("ErrorPDO {NodeId:X}:{MessageNumber}:{ErrorCount}", ReceiverNodeId, messageNumber, errorCount);
        var errorArray = Enumerable.Range(1, 3).Select(x =>
                (VcgErrors)EndianAwareBitConverter.ToUInt16(canData.Data, 2 * x, Endianness.LittleEndian))
            .Where(errorId => errorId != VcgErrors.None).ToArray();
        foreach (var error in errorArray)
            Logger.LogDebug("Found Error:{Error}", error);
        // Frame 0 starts a new report, so errors gathered from the previous report are dropped.
        if (messageNumber == 0) PendingErrorIdList.Clear();

        foreach (var errorId in errorArray)
            if (!PendingErrorIdList.Contains(errorId))
                PendingErrorIdList.Add(errorId);

        // The report ends at the last frame. Example: 7 errors need ceil(7/3) = 3 frames, so frame
        // 2 closes it. An empty report is a single frame 0 with count 0.
        if (errorCount == 0 && messageNumber == 0 ||
            messageNumber == (byte)Math.Ceiling(errorCount / 3.0) - 1)
        {
            // Only errors new in this report raise ErrorSet; errors already known stay quiet.
            foreach (var error in PendingErrorIdList.Except(ErrorIdList))
            {
                Logger.LogDebug("Detected error: {Error}", error);
                ErrorSet?.Invoke(this, new ErrorPdoEventArgs(error));

                // Workarounds for errors that self-clear.
                if (error == VcgErrors.ExcessVibration || error == VcgErrors.LowSupplyVoltage) continue;

                var errorName = error.ToDisplayName();

                if (Device is VCGDevice device)
                    await device.HandleError(error);
                else
                    Device.NotifyWarningOccurred(new WarningEventArgs(errorName));
            }

            // Errors missing from the finished report raise ErrorCleared.
            foreach (var error in ErrorIdList.Except(PendingErrorIdList))
            {
                Logger.LogDebug("Cleared error: {Error}", error);
                ErrorCleared?.Invoke(this, new ErrorPdoEventArgs(error));
            }

            // A copy is stored, so the next report's Clear on the pending list cannot change the
            // confirmed list.
            ErrorIdList = PendingErrorIdList.ToList();
        }

        // The frame is marked handled even mid-report, so later handlers never see it.
        args.Handled = true;
    }
}
