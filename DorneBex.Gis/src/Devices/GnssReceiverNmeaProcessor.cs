/*
 * Lets a pending receiver command claim each incoming line as its reply before ordinary NMEA
 * handling runs. While commands are pending, ProcessLine copies the line into a pooled buffer,
 * appends a newline, wraps it with the time elapsed since receipt, and offers it to the command
 * list. A line marked handled stops there; any other line goes to the base processor.
 */
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;

namespace DorneBex.Gis.Devices
{
    public class GnssReceiverNmeaProcessor : NmeaProcessor
    {
        private readonly ReceiverCommandList _commandList;


        public GnssReceiverNmeaProcessor(ReceiverCommandList commandList, ILogger<GnssReceiverNmeaProcessor> logger) : base(logger)
        {
            _commandList = commandList;
        }

        protected override void ProcessLine(ReadOnlySpan<byte> lineOfData, DateTime receiveTime)
        {
            if (_commandList.PendingCount > 0)
            {
                IMemoryOwner<byte> memoryOwner = MemoryPool<byte>.Shared.Rent(lineOfData.Length + 1);
                lineOfData.CopyTo(memoryOwner.Memory.Span);
                memoryOwner.Memory.Span[lineOfData.Length] = (byte)'\n';
                GnssDataReceivedEventArgs args = GnssDataReceivedEventArgs.Create(memoryOwner, lineOfData.Length + 1, DateTime.UtcNow.Subtract(receiveTime));
                using ReceiverReplyArgs replyArgs = new ReceiverReplyArgs(args);
                _commandList.HandleReply(replyArgs);
                if (replyArgs.Handled)
                {
                    return;
                }
            }

            base.ProcessLine(lineOfData, receiveTime);
        }

    }
}
