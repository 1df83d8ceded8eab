using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using Microsoft.Extensions.Logging;

namespace hm.vcg.Tests;

public sealed class RawDataCommandTests
{
    [Fact]
    public async Task ReplyIsClaimedSoTheRemoteEnterHandlerDoesNotTakeItAsAPress()
    {
        using var loggerFactory = LoggerFactory.Create(_ => { });
        // The reply parses nothing from the device, so none is needed.
        var command = new RawDataCommand(null!, loggerFactory);
        var reply = new byte[27];
        reply[25] = 0x07;
        var args = new CanDataReceivedEventArgs(new CanData(0xFE, 0, VCG.DspNodeId, 0, reply));

        await command.ProcessReply(args);

        Assert.NotNull(command.RawData);
        // The remote enter handler shares the id and takes any message left unhandled as a press.
        Assert.True(args.Handled);
    }
}
