/*
 * Extension methods on IGnssReceiver that send one command under three failure policies: rethrow,
 * optionally wrapped by a caller-supplied builder; retry with Polly and then rethrow; or log and
 * swallow. The receiver's reply is always discarded, so callers learn the outcome only from a true
 * result, normal completion or an exception.
 */
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;
using Polly;

namespace DorneBex.Gis.Devices;

public static class GnssReceiverExtensions
{
    public static async Task<bool> SendCommand(
        this IGnssReceiver receiver,
        ReceiverCommand command,
        Func<ReceiverCommand, Exception, Exception>? exceptionBuilder = default
        )
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        if (command == null) throw new ArgumentNullException(nameof(command));

        try
        {
            _ = await receiver.SendCommand(command).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            // With no builder, `throw;` rethrows the original exception and keeps its stack trace;
            // otherwise the builder gets the command and the failure, and its exception replaces
            // the original.
            if (exceptionBuilder == null) throw;
            throw exceptionBuilder(command, ex);
        }
    }

    public static async Task SendCommandWithRetry(
        this IGnssReceiver receiver,
        ReceiverCommand command,
        int retries = 2,
        Func<ReceiverCommand, Exception, Exception> exceptionBuilder = default
        )
    {
        // Negative counts are clamped to 0, which sends exactly once without any retry policy.
        retries = Math.Max(0, retries);

        if (retries == 0)
        {
            await SendCommand(receiver, command, exceptionBuilder)
                .ConfigureAwait(false);
            return;
        }

        try
        {
            // RetryAsync(n) allows n retries after the first try, so the default of 2 means up to
            // 3 sends; only the last failure reaches the catch below.
            _ = await Policy.Handle<Exception>().RetryAsync(retries)
                .ExecuteAsync(() => receiver.SendCommand(command))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (exceptionBuilder == null) throw;
            throw exceptionBuilder(command, ex);
        }
    }

    public static async Task<bool> SendCommandWithSilentFailure(
        this IGnssReceiver receiver,
        ReceiverCommand command,
        ILogger errorLogger = null,
        Func<ReceiverCommand, string>? errorMessageBuilder = default
        )
    {
        if (receiver == null) throw new ArgumentNullException(nameof(receiver));
        if (command == null) throw new ArgumentNullException(nameof(command));

        try
        {
            _ = await receiver.SendCommand(command).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            // Failures never propagate here: without a logger the error is dropped silently, and
            // false is returned either way.
            if (errorLogger != null)
            {
                var errorMessage = errorMessageBuilder != null
                    ? errorMessageBuilder(command)
                    : $"Failed to send command {command.CommandId}";
                errorLogger.LogWarning(ex, errorMessage);
            }
            return false;
        }
    }
}
