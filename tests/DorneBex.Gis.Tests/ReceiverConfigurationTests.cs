/*
 * Checks that saving a ReceiverConfiguration to a receiver that was never connected throws
 * IOException. TestCommand supplies one command. CommandConfiguration wraps that command with a
 * Refresh that does nothing, so Save is the only path exercised.
 */
using DorneBex.Gis.Devices;
using DorneBex.Gis.Devices.Commands;
using DorneBex.Gis.Devices.Configurations;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DorneBex.Gis.Tests;

public class ReceiverConfigurationTests
{
    [Fact]
    public async Task SaveReportsACommandTheDisconnectedReceiverCouldNotSend()
    {
        using var receiver = new NmeaGnssReceiver(NullLoggerFactory.Instance);
        var configuration = new CommandConfiguration(new TestCommand());

        await Assert.ThrowsAsync<IOException>(() => configuration.Save(receiver));
    }

    private sealed class TestCommand() : ReceiverCommand("TEST", "$PTEST", NullLoggerFactory.Instance);

    private sealed class CommandConfiguration(params ReceiverCommand[] commands) : ReceiverConfiguration(1, commands)
    {
        public override Task Refresh(IGnssReceiver receiver) => Task.CompletedTask;
    }
}
