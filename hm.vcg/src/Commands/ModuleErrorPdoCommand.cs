/*
 * Tracks which error codes a VCG node reports in its error PDO frames and raises events as codes
 * appear or disappear. ProcessReply collects the codes from each frame into PendingErrorIdList. On
 * the last frame of a report it compares that list with ErrorIdList, raises ErrorSet for new codes
 * and ErrorCleared for codes that are gone, then makes the pending list the current one.
 */
using DorneBex.Core;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG.Commands;

public class ModuleErrorPdoCommand : VCGCommand
{
    public ModuleErrorPdoCommand(IVCGCommunication module, ILoggerFactory loggerFactory, byte address = VCG.GatewayNodeId) : base(
        VCG.GetKernelCommandKey(address, VCG.ErrorPdoBase),
        module, loggerFactory)
    {
        ReceiverNodeId = address;
        ErrorIdList = new List<VcgModuleErrors>();
        PendingErrorIdList = new List<VcgModuleErrors>();
    }

    public override bool IsHandler => true;

    public override CanData SendData => throw new InvalidOperationException();

    protected internal List<VcgModuleErrors> PendingErrorIdList { get; }

    protected override CanCommandType Type => CanCommandType.Normal;

    internal List<VcgModuleErrors> ErrorIdList { get; private set; }

    public event EventHandler<ModuleErrorPdoEventArgs>? ErrorCleared;

    public event EventHandler<ModuleErrorPdoEventArgs>? ErrorSet;

    public override ValueTask ProcessReply(CanDataReceivedEventArgs args)
    {
        if (args.Handled)
        {
            return ValueTask.CompletedTask;
        }

        if (!args.Data.IsCanOpen)
        {
            return ValueTask.CompletedTask;
        }

        if (args.Data.PacketType != PacketType.ErrorPdo)
        {
            return ValueTask.CompletedTask;
        }

        var data = args.Data;

        // Frame layout: byte 0 is the frame's index within the report, byte 1 is the total error
        // count, and offsets 2, 4 and 6 each hold a 16-bit error code.
        var messageNumber = data.Data[0];

        var errorCount = data.Data[1];

        if (errorCount > 0)
        {
            Logger.LogDebug("ErrorPDO {NodeId:X}:{MessageNumber}:{ErrorCount}", ReceiverNodeId, messageNumber,
                errorCount);
        }


        // Slots that hold VcgModuleErrors.None are dropped, so one frame gives zero to three
        // codes.
        var errorIdList =
            Enumerable.Range(1, 3)
                .Select(x => (VcgModuleErrors)EndianAwareBitConverter.ToUInt16(data.Data, 2 * x))
                .Where(errorId => errorId != VcgModuleErrors.None)
                .ToArray();
        foreach (var errorId in errorIdList)
        {
            Logger.LogDebug("Found Error:{Error}", errorId);
        }


        // Frame 0 starts a new report, so codes left over from an earlier, unfinished report are
        // thrown away.
        if (messageNumber == 0)
        {
            PendingErrorIdList.Clear();
        }

        // RXOverrun is never tracked and a repeated code is added only once. The block below
        // commits only on the last frame: with errorCount 5 the report spans ceil(5/3) = 2 frames,
        // so frame 1 commits. With errorCount 0 the expression gives -1, which no byte can equal,
        // so the zero case is tested on its own.
        foreach (var errorId in errorIdList)
        {
            if (errorId != VcgModuleErrors.RXOverrun && !PendingErrorIdList.Contains(errorId))
            {
                PendingErrorIdList.Add(errorId);
            }
        }

        //Last message and not interrupted
        if ((errorCount == 0 && messageNumber == 0) ||
            messageNumber == (byte)Math.Ceiling((double)errorCount / 3) - 1)
        {
            //New errors
            foreach (var errorId in PendingErrorIdList.Except(ErrorIdList))
            {
                Logger.LogDebug("Detected error: {Error}", errorId);

                ErrorSet?.Invoke(this, new ModuleErrorPdoEventArgs(errorId));
            }

            //Cleared errors
            foreach (var errorId in ErrorIdList.Except(PendingErrorIdList))
            {
                Logger.LogDebug("Cleared error: {Error}", errorId);

                ErrorCleared?.Invoke(this, new ModuleErrorPdoEventArgs(errorId));
            }

            // Copying the list keeps frames from the next report from changing the committed set
            // before that report ends.
            ErrorIdList = PendingErrorIdList.ToList();
        }

        args.Handled = true;
        return ValueTask.CompletedTask;
    }
}
