/*
 * Provides two in-process fakes for the GIS tests: a serial port whose input the test pushes in
 * and whose output is recorded and optionally answered, and a loopback TCP listener that reads
 * each request head and hands the stream to a handler. Both do work on pool threads, so their
 * recorded lists are guarded by locks. Disposing the caster cancels its token and waits for the
 * accept loop to end.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorneBex.Core.IO.Ports;

namespace DorneBex.Gis.Tests;

/// <summary>
/// A serial port whose bytes come from the test: Feed pushes received data to the provider that
/// enabled it, and every write is recorded and may be answered by Respond.
/// </summary>
internal sealed class FakeSerialPort : ISerialPort
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps a test waiting on Opened from resuming inline on the
    /// thread that calls Enable.
    /// </summary>
    private readonly TaskCompletionSource _opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<byte> _written = [];
    private ISerialDataReceiver? _receiver;

    public Func<byte[], byte[]?>? Respond { get; set; }

    public Task Opened => _opened.Task;

    public byte[] Written
    {
        // Returns a copy taken under the lock, so callers can poll it while writes continue.
        get { lock (_written) return _written.ToArray(); }
    }

    public int BaudRate { get; set; } = 115200;
    public bool BreakState => false;
    public bool CDHolding => false;
    public bool IsOpen { get; private set; }
    public string PortName { get; set; } = "TEST1";

    public event EventHandler<SerialPortErrorReceivedEventArgs>? ErrorReceived;
    public event EventHandler<SerialPortPinChangedEventArgs>? PinChanged;
    public event EventHandler<SerialPortChangedEventArgs>? PortChanged;

    public void Feed(string text) => Feed(Encoding.ASCII.GetBytes(text));

    public void Feed(byte[] data)
    {
        // Locking on the port serialises Feed calls, so bytes from a Respond reply and bytes fed
        // by the test never reach the receiver interleaved; Feed before Enable throws because no
        // receiver is set.
        lock (this)
        {
            _receiver!.ReceiveData(data);
        }
    }

    public Task Enable(ISerialDataReceiver serialDataReceiver)
    {
        _receiver = serialDataReceiver;
        IsOpen = true;
        // TrySetResult lets a later Enable, such as one after Disable, complete without throwing.
        _opened.TrySetResult();
        return Task.CompletedTask;
    }

    public Task Disable()
    {
        // Disable keeps the receiver, so Feed still delivers data afterwards.
        IsOpen = false;
        return Task.CompletedTask;
    }

    public ValueTask Write(byte[] data, int offset, int count) => Write(new ReadOnlyMemory<byte>(data, offset, count));

    public ValueTask Write(string text) => Write(Encoding.ASCII.GetBytes(text));

    /// <summary>
    /// Every Write overload ends here: the bytes are recorded, then Respond may supply a reply.
    /// </summary>
    public ValueTask Write(ReadOnlyMemory<byte> data)
    {
        var bytes = data.ToArray();
        lock (_written)
        {
            _written.AddRange(bytes);
        }

        var reply = Respond?.Invoke(bytes);
        if (reply is not null)
        {
            // The reply is fed on a pool thread, so Write returns before the receiver sees it,
            // much like a device answering later.
            _ = Task.Run(() => Feed(reply));
        }

        return ValueTask.CompletedTask;
    }

    public void Dispose() => IsOpen = false;

    public ValueTask DisposeAsync()
    {
        IsOpen = false;
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// A small NTRIP caster on 127.0.0.1: each connection's request head is handed to the handler,
/// which writes the reply.
/// </summary>
internal sealed class TestCaster : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Port 0 lets the system choose a free loopback port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Task _acceptLoop;

    public TestCaster(Func<string, NetworkStream, CancellationToken, Task> handler)
    {
        _listener.Start();
        _acceptLoop = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // Each connection is served on its own task, so a handler that waits indefinitely
                // does not block the next connection, such as the mount request after the source
                // table.
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        // The head is recorded before the handler runs, so it is in Requests even
                        // if the handler fails.
                        var request = await ReadHead(stream, _cts.Token);
                        lock (Requests) Requests.Add(request);
                        // Cancellation and IOException from a closing connection end the
                        // connection's task quietly.
                        try
                        {
                            await handler(request, stream, _cts.Token);
                        }
                        catch (Exception e) when (e is OperationCanceledException or IOException)
                        {
                        }
                    }
                });
            }
        });
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public List<string> Requests { get; } = [];

    public async ValueTask DisposeAsync()
    {
        // Cancelling stops the pending accept and every handler using the token; the listener is
        // then stopped and the loop awaited, so it has exited before disposal returns.
        await _cts.CancelAsync();
        _listener.Stop();
        await _acceptLoop;
    }

    private static async Task<string> ReadHead(NetworkStream stream, CancellationToken token)
    {
        var head = new StringBuilder();
        var buffer = new byte[1];
        // Reads one byte at a time so that nothing after the blank line is taken from the stream;
        // it stops at CRLFCRLF or when the peer closes and ReadAsync returns 0.
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer, token) == 1)
        {
            head.Append((char)buffer[0]);
        }

        return head.ToString();
    }
}
