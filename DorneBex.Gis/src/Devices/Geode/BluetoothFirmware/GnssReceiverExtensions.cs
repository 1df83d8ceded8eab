/*
 * Extension methods talk to a Bluetooth module through a GNSS receiver: they send text commands
 * and gather the reply lines that contain expected substrings. The bridge helpers send a
 * JConnCommand to the receiver and then pause 500 ms. SendCommandToBluetoothModuleAsync subscribes
 * a local handler to DataReceived, which copies incoming bytes into a Pipe. A read loop splits
 * those bytes into lines on '\n' and keeps them until every expected substring has been found or
 * the timeout cancels. The config getter and setter wrap it with "at+ab config" commands.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Pipelines;
using System.Text;
using DorneBex.Gis.Devices.Hemisphere;
using Microsoft.Extensions.Logging;
using Port = DorneBex.Gis.Devices.Hemisphere.Port;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware;

/// <summary>
/// Provides methods to interact with JNC and Bluetooth modules
/// </summary>
public static class GnssReceiverExtensions
{
    #region Public Methods

    /// <summary>
    /// Returns one entry per requested key, holding the first reply line that contains that key,
    /// cut down to the text after the first '='; for example "name = abc" becomes "abc", but
    /// "k=a=b" becomes just "a" because only segment [1] is kept.
    /// </summary>
    public static async Task<Dictionary<string, string>?> GetAtAbConfigAsync(this IGnssReceiver gnssReceiver,
        ILoggerFactory loggerFactory, TimeSpan? timeoutOverride = null, params string[] configKeys)
    {
        var response =
            await SendCommandToBluetoothModuleAsync(gnssReceiver, loggerFactory, "at+ab config\r\n", timeoutOverride,
                configKeys);

        // This loop only reshapes values, because a key that never appears makes the send call
        // throw TimeoutException. With no keys, no reply is awaited and the dictionary comes back
        // empty.
        foreach (var key in configKeys)
            if (response.TryGetValue(key, out var value) && value?.Contains("=") == true)
                response[key] = value.Split('=')[1].Trim();

        return response;
    }

    public static async Task RemoveBluetoothModuleBridgeAsync(this IGnssReceiver receiver,
        ILoggerFactory loggerFactory)
    {
        await receiver.SendCommand(new JConnCommand(loggerFactory.CreateLogger<JConnCommand>()));

        await Task.Delay(500);
    }

    public static Task<Dictionary<string, string>?> SendCommandToBluetoothModuleAsync(this IGnssReceiver gnssReceiver,
        ILoggerFactory loggerFactory, string? command = null, TimeSpan? timeoutOverride = null,
        params string[] expectedResponses)
        => SendCommandToBluetoothModuleAsync(gnssReceiver.DataProvider, loggerFactory, command, timeoutOverride,
            expectedResponses);

    /// <summary>
    /// Returns a dictionary keyed by each expected substring, holding the raw line that matched it
    /// (trailing '\r' removed). Matching ignores case. If some substring is still missing when the
    /// timeout runs out, it throws TimeoutException. With a null or empty command nothing is sent,
    /// and it only listens.
    /// </summary>
    public static async Task<Dictionary<string, string>?> SendCommandToBluetoothModuleAsync(
        this IGnssDataProvider dataProvider, ILoggerFactory loggerFactory, string? command = null,
        TimeSpan? timeoutOverride = null, params string[] expectedResponses)
    {
        var logger = loggerFactory.CreateLogger(dataProvider.GetType());
        // The pipe separates the event thread that produces data from this read loop; both sides
        // run on the thread pool so awaits never post back to a captured context.
        var rawDataPipe = new Pipe(new PipeOptions(readerScheduler: PipeScheduler.ThreadPool,
            writerScheduler: PipeScheduler.ThreadPool, useSynchronizationContext: false));
        var receivedData = new Dictionary<string, string>();
        // Every non-empty complete line received during the call collects here, so a reply matched
        // in an earlier read stays available to later checks and to the timeout log message.
        List<string> dataRawStrings = [];

        // Subscribing before the command goes out means a reply that arrives at once is not lost;
        // the finally block unsubscribes even when a timeout throws.
        dataProvider.DataReceived += OnDataReceived;
        try
        {
            if (!string.IsNullOrEmpty(command))
            {
                // ESF-B1 workaround: wait for GNSS data flow to stabilize before AT command mode.
                // Without this delay, the command is sent while NMEA data is still in flight,
                // causing the bridge connection to go stale and the response to be lost.
                await Task.Delay(150);

                logger.LogInformation("Sending bluetooth command: " + command.Trim());
                await dataProvider.SendCommand(command);
            }

            var stopwatch = Stopwatch.StartNew();
            // Without expected responses the pipe is never read, so the method returns an empty
            // dictionary after the optional hold.
            if (expectedResponses.Any())
            {
                var timeout = timeoutOverride ?? TimeSpan.FromSeconds(2);
                logger.LogInformation(
                    $"Waiting {timeout.TotalMilliseconds}ms for responses: [{string.Join(",", expectedResponses)}]");
                var cts = new CancellationTokenSource(timeout);
                while (!cts.Token.IsCancellationRequested && !expectedResponses.All(receivedData.ContainsKey))
                {
                    ReadResult result;
                    try
                    {
                        // If the token cancels while this read is waiting, the cancellation is
                        // turned into the same TimeoutException that the post-loop check throws.
                        result = await rawDataPipe.Reader.ReadAsync(cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        logger.LogWarning(
                            $"Failed to receive all expected bluetooth responses [{string.Join(", ", expectedResponses)}] in data: [{string.Join(", ", dataRawStrings)}]");
                        throw new TimeoutException(!string.IsNullOrEmpty(command)
                            ? $"Timeout waiting for bluetooth command '{command}' to complete"
                            : "Timeout waiting for bluetooth response");
                    }

                    var buffer = result.Buffer;

                    // TryReadLine removes each complete line from the front of buffer, so
                    // afterwards buffer holds only an incomplete tail, or nothing.
                    while (TryReadLine(ref buffer, out var line))
                    {
                        var bytes = line.ToArray();
                        var str = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                        var cleanStr = str.TrimEnd('\r');
                        if (cleanStr.Length > 0)
                            dataRawStrings.Add(cleanStr);
                    }

                    // Complete lines count as consumed and the tail counts as examined; the tail
                    // is handed back on the next read together with new bytes, and ReadAsync waits
                    // for new data instead of returning the same bytes straight away.
                    rawDataPipe.Reader.AdvanceTo(buffer.Start, buffer.End);

                    // The incomplete tail is also searched, so a reply that has no terminating
                    // '\n' can still match.
                    var trailingStr = string.Empty;
                    if (!buffer.IsEmpty)
                    {
                        var bytes = buffer.ToArray();
                        trailingStr = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                    }

                    foreach (var expectedResponse in expectedResponses)
                    {
                        var loweredExpectedResponse = expectedResponse.ToLowerInvariant();
                        var foundRaw = dataRawStrings.FirstOrDefault(x =>
                            x.ToLower().Contains(loweredExpectedResponse));
                        if (string.IsNullOrEmpty(foundRaw) && !string.IsNullOrEmpty(trailingStr) &&
                            trailingStr.ToLower().Contains(loweredExpectedResponse))
                            foundRaw = trailingStr;

                        if (!string.IsNullOrWhiteSpace(foundRaw))
                        {
                            // A stored value is replaced only when it differs; for example a match
                            // first taken from the partial tail "at-ab configo" is replaced by the
                            // complete line once its '\n' arrives.
                            if (!receivedData.TryGetValue(expectedResponse, out var existing) || existing != foundRaw)
                            {
                                receivedData[expectedResponse] = foundRaw;
                                logger.LogDebug("Bluetooth response captured: " + foundRaw);
                            }
                        }
                    }

                    if (result.IsCompleted)
                        break;
                }

                // The while condition can also end the loop when cancellation fires between reads,
                // so the missing-response check has to be repeated here.
                if (cts.Token.IsCancellationRequested && !expectedResponses.All(receivedData.ContainsKey))
                {
                    logger.LogWarning(
                        $"Failed to receive all expected bluetooth responses [{string.Join(", ", expectedResponses)}] in data: [{string.Join(", ", dataRawStrings)}]");
                    throw new TimeoutException(!string.IsNullOrEmpty(command)
                        ? $"Timeout waiting for bluetooth command '{command}' to complete"
                        : "Timeout waiting for bluetooth response");
                }

                await rawDataPipe.Reader.CompleteAsync();
            }

            if (!string.IsNullOrEmpty(command))
            {
                logger.LogInformation($"Command '{command.Trim()}' sent in {stopwatch.ElapsedMilliseconds} ms");

                // Hold the bridge moment to ensure data has left the UART buffer
                if (stopwatch.ElapsedMilliseconds < 250)
                    await Task.Delay(250);
            }
        }
        finally
        {
            dataProvider.DataReceived -= OnDataReceived;
        }

        return receivedData;

        // The local async void handler captures the pipe and the logger of this call. It catches
        // every exception itself, because an exception escaping an async void method cannot be
        // observed by the caller.
        async void OnDataReceived(object? sender, GnssDataReceivedEventArgs args)
        {
            try
            {
                await rawDataPipe.Writer.WriteAsync(args.Data);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to write data to pipeline");
            }
        }
    }

    /// <summary>
    /// Fails with TimeoutException unless a reply line containing "at-ab configok" arrives within
    /// the default 2 seconds.
    /// </summary>
    public static Task SetAtAbConfig(this IGnssReceiver receiver, string config, ILoggerFactory loggerFactory)
        => receiver.SendCommandToBluetoothModuleAsync(loggerFactory, $"at+ab config {config}\r\n",
            expectedResponses: "at-ab configok");

    public static async Task SetupBluetoothModuleBridgeAsync(this IGnssReceiver receiver, Port connectedPort,
        ILoggerFactory loggerFactory)
    {
        // PORTA is always the far end of the bridge, so bridging from PORTA is rejected with an
        // exception.
        if (connectedPort == Port.PORTA)
            throw new Exception("Cannot bridge to Bluetooth port while connected via Bluetooth.");

        await receiver.SendCommand(new JConnCommand(connectedPort, Port.PORTA,
            loggerFactory.CreateLogger<JConnCommand>()));

        await Task.Delay(500);
    }

    private const byte _lineEnding = 10; // \n = hex 0x0a

    /// <summary>
    /// Finds the first 0x0A byte. For example, the bytes "OK\r\nAB" give line "OK\r" and leave "AB"
    /// in buffer. When no '\n' is found, buffer is left as it was.
    /// </summary>
    private static bool TryReadLine(ref ReadOnlySequence<byte> buffer, out ReadOnlySequence<byte> line)
    {
        var position = buffer.PositionOf(_lineEnding);
        if (position == null)
        {
            line = default;
            return false;
        }

        line = buffer.Slice(0, position.Value);
        buffer = buffer.Slice(buffer.GetPosition(1, position.Value));
        return true;
    }

    #endregion
}
