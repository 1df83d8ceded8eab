/*
 * Checks CAN frame encoding and parsing. An SDO request is made into a frame, turned into packet
 * bytes, and fed to SerializedCanPacketParser in two pieces; it must come back as the same
 * request. Frames built straight from packet bytes are checked for data truncation, CRC validity
 * and the remote transmission request flag. FrameCollector is the parser's ICanFrameHandler: it
 * records every frame and completes First with the first one.
 */
using ELBELIA.Devices;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELBELIA.Devices.Tests;

public class CanFrameTests
{
    private sealed class FrameCollector : ICanFrameHandler
    {
        public List<CanFrame> Frames { get; } = new();
        /// <summary>
        /// RunContinuationsAsynchronously stops the awaiting test from resuming inline on whatever
        /// thread calls ReceiveCanFrame.
        /// </summary>
        public TaskCompletionSource<CanFrame> First { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void ReceiveCanFrame(CanFrame? frame)
        {
            // The list is locked because frames may arrive on a thread other than the test's.
            lock (Frames)
                Frames.Add(frame!);
            First.TrySetResult(frame!);
        }
    }

    [Fact]
    public async Task SdoRequestIsEncodedAndParsedBackFromSerialBytes()
    {
        var data = CanData.CreateSdoRequest(true, 0x2001, 3, 0x05, new byte[] { 0x11, 0x22, 0x33, 0x44 });
        // Single requires the four-byte SDO request to produce exactly one frame.
        var frame = CanFrame.CreateDataFrames(data).Single();
        var collector = new FrameCollector();
        await using var parser = new SerializedCanPacketParser(collector, NullLogger<SerializedCanPacketParser>.Instance);

        // Split in two writes, as a serial port delivers bytes in pieces.
        var bytes = frame.ToPacket();
        parser.ReceiveData(bytes.AsSpan(0, 5).ToArray());
        parser.ReceiveData(bytes.AsSpan(5).ToArray());

        // Frames may be handed over after ReceiveData returns, so the test waits up to five
        // seconds for the first one.
        var parsed = await collector.First.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(parsed.IsValid);
        Assert.IsType<CanOpenFrame>(parsed);
        var back = parsed.ToCanData();
        Assert.Equal(PacketType.SdoRequest, back.PacketType);
        Assert.Equal(data.Index, back.Index);
        Assert.Equal(data.SubIndex, back.SubIndex);
        Assert.Equal(data.Data, back.Data);
    }

    [Fact]
    public void TruncatedCanOpenFrameDataLeavesOutTheCrc()
    {
        // A TPDO1 frame from node 5 that declares eight data bytes but carries six, then its CRC.
        var frame = CanFrame.Create(new byte[] { 0x1E, 0, 0, 0x28, 0x0C, 0x80, 8, 1, 2, 3, 4, 5, 6, 0xAA, 0xBB, 0x1E });

        Assert.IsType<CanOpenFrame>(frame);
        Assert.True(frame.HasDataTruncation);
        // Data holds only the six bytes actually carried; the bytes after them are not read as
        // data.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, frame.Data);
    }

    [Fact]
    public void ReceivedCanOpenFrameKeepsItsRemoteTransmissionRequestFlag()
    {
        // The frame is built with a null first argument and 5, turned into packet bytes, and
        // parsed again; the flag must survive that round trip.
        var sent = CanOpenFrame.ToCanOpenFrame(CanData.CreateTdpo4RTRData(null!, 5));

        var received = Assert.IsType<CanOpenFrame>(CanFrame.Create(sent.ToPacket()));

        Assert.True(received.IsRemoteTransmissionRequest);
    }

    [Fact]
    public void TruncatedCanOpenFrameWithItsCrcIsValid()
    {
        // The TPDO1 frame above with six of its eight data bytes, closed by the CRC of those bytes.
        var frame = CanFrame.Create(new byte[] { 0x1E, 0, 0, 0x28, 0x0C, 0x80, 8, 1, 2, 3, 4, 5, 6, 0x85, 0xF9, 0x1E });

        // Truncation alone does not make a frame invalid; validity here rests on the closing
        // bytes.
        Assert.True(frame.IsValid);
    }
}
