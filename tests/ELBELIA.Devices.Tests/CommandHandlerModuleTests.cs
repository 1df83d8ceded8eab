/*
 * Checks that CommandHandlerModule treats a finished but unsuccessful command result as a failure:
 * wait_on_result returns COMMAND_ABORT, and process_result throws the result's own
 * DeviceCommandException. FailedResult is a fixed result whose awaiter completes at once, so the
 * failure can only be read from CompletedSuccessfully and Exception, not from awaiting it.
 */
using System.Runtime.CompilerServices;
using ELBELIA.Devices;
using ELBELIA.Devices.Commands;

namespace ELBELIA.Devices.Tests;

public class CommandHandlerModuleTests
{
    /// <summary>A command that finished without success and whose wait ends without throwing.</summary>
    private sealed class FailedResult : IDeviceCommandResult
    {
        public bool IsComplete => true;
        public bool IsPending => false;
        public bool CompletedSuccessfully => false;
        public TimeSpan? CompletionTime => TimeSpan.Zero;
        public int? CommandKey => 1;
        public Exception Exception { get; } = new DeviceCommandException("refused");
        public TaskAwaiter GetAwaiter() => Task.CompletedTask.GetAwaiter();
        public ConfiguredTaskAwaitable ConfigureAwait(bool continueOnCapturedContext) => Task.CompletedTask.ConfigureAwait(continueOnCapturedContext);
    }

    [Fact]
    public void FailedCommandIsNotReportedAsSuccessWithoutADecision()
    {
        var result = new FailedResult();

        Assert.Equal(CommandHandlerModule.COMMAND_ABORT, CommandHandlerModule.wait_on_result(result));
        // Assert.Same requires the thrown exception to be the result's own instance rather than a
        // new one.
        Assert.Same(result.Exception, Assert.Throws<DeviceCommandException>(() => CommandHandlerModule.process_result(result)));
    }
}
