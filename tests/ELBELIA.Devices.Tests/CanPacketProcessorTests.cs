using ELBELIA.Devices;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Devices.Tests;

public class CanPacketProcessorTests
{
    /// <summary>A port that feeds the module's data frames back while the clear to send is still being written.</summary>
    private sealed class FastModulePort : ICanPortControl
    {
        public CanPacketProcessor Processor = null!;
        public CanFrame[] DataFrames = [];
        public List<CanFrame> Written { get; } = new();
        public List<CanData> Received { get; } = new();
        public ICanPort CanPort => null!;
        public bool IsDetectingModules => false;

        public async ValueTask Write(CanFrame frame)
        {
            lock (Written)
                Written.Add(frame);
            if (frame.PacketType == PacketType.ClearToSend)
                foreach (var dataFrame in DataFrames)
                    await Processor.ProcessReply(dataFrame);
        }

        public ValueTask RaiseCanDataReceived(CanDataReceivedEventArgs arg)
        {
            Received.Add(arg.Data);
            return default;
        }

        public ValueTask RaiseCanErrorReceived(CanErrorReceivedEventArgs arg) => default;
    }

    [Fact]
    public async Task MultiPacketReceivedDuringClearToSendIsNotAbortedLater()
    {
        var data = new CanData(0x21, 1, 0x10, 0, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        var port = new FastModulePort { DataFrames = CanFrame.CreateDataFrames(data) };
        port.Processor = new CanPacketProcessor(port, 0x10, NullLoggerFactory.Instance);
        // Request to send from module 0x10: 10 bytes in 2 frames (the CRC is not checked here).
        var id = new IsoCanFrame.Iso11783ID { Priority = 6, PduFormat = 0xEC, PduSpec = 0, SrcAddr = 0x10 }.ToByteArray();
        var requestToSend = CanFrame.Create(new byte[] { 0x1E, id[0], id[1], id[2], id[3], 0x80, 8, 0x10, 10, 0, 2, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0x1E });

        await port.Processor.ProcessReply(requestToSend);
        Assert.Equal(data.Data, Assert.Single(port.Received).Data);

        // Past the receive timeout, no abort may follow the completed transfer.
        await Task.Delay(2500);
        lock (port.Written)
            Assert.DoesNotContain(port.Written, f => f.Data[0] == IsoCanFrame.MultiPacketAbort);
        await port.Processor.DisposeAsync();
    }

    [Fact]
    public async Task AbortWhileAwaitingClearToSendKeepsTheQueuedSendWaiting()
    {
        var port = new FastModulePort();
        port.Processor = new CanPacketProcessor(port, 0x10, NullLoggerFactory.Instance);
        // Two multi-packet sends of different lengths; the second waits behind the first.
        await port.Processor.ProcessSend(new CanData(0x21, 1, 0, 0x10, new byte[10]));
        await port.Processor.ProcessSend(new CanData(0x22, 2, 0, 0x10, new byte[20]));
        var firstLength = Assert.Single(port.Written).Data[1];

        // The module aborts before it sends a clear to send: the first request is sent again.
        var id = new IsoCanFrame.Iso11783ID { Priority = 6, PduFormat = 0xEC, PduSpec = 0, SrcAddr = 0x10 }.ToByteArray();
        var abort = CanFrame.Create(new byte[] { 0x1E, id[0], id[1], id[2], id[3], 0x80, 8, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0xEC, 0, 0, 0, 0x1E });
        await port.Processor.ProcessReply(abort);

        lock (port.Written)
        {
            var requests = port.Written.Where(f => f.Data[0] == IsoCanFrame.MultiPacketRequestToSend).ToList();
            Assert.True(requests.Count >= 2);
            Assert.All(requests, f => Assert.Equal(firstLength, f.Data[1]));
        }
        await port.Processor.DisposeAsync();
    }
}
