/*
 * Offers each incoming line to the pending receiver commands before normal NMEA processing, but
 * only while at least one command is waiting for a reply.
 */
using System;
using System.Buffers;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Geometry.Geodesy;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices;

public class CommandHandlingNmeaProcessor : NmeaProcessor
{
    private readonly ReceiverCommandList _commandList;
    public CommandHandlingNmeaProcessor(ReceiverCommandList commandList, ILogger<CommandHandlingNmeaProcessor> logger): base(logger)
    {
        _commandList = commandList;
    }

    protected override void ProcessLine(ReadOnlySpan<byte> lineOfData, DateTime receiveTime)
    {
        if (_commandList.PendingCount > 0)
        {
            // The line is copied into a pooled buffer with a newline appended, because the span is
            // valid only during this call. The age passed along is the time since the line was
            // received.
            IMemoryOwner<byte> memoryOwner = MemoryPool<byte>.Shared.Rent(lineOfData.Length + 1);
            lineOfData.CopyTo(memoryOwner.Memory.Span);
            memoryOwner.Memory.Span[lineOfData.Length] = (byte)'\n';
            var args = GnssDataReceivedEventArgs.Create(memoryOwner, lineOfData.Length + 1, DateTime.UtcNow.Subtract(receiveTime));
            var handling = new ReceiverReplyArgs(args);
            try
            {
                _commandList.HandleReply(handling);
                // A line a command claims stops here; any other line falls through to the base
                // processor.
                if (handling.Handled)
                {
                    return;
                }
            }
            finally
            {
                handling.Dispose();
            }

        }
        base.ProcessLine(lineOfData, receiveTime);
    }
}
