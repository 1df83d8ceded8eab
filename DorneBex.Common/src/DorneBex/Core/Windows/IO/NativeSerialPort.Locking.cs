/*
 * Holds the port's public state and the Enable and Disable entry points, both of which run under
 * _connectionLock. Enable opens and configures the handle, resets the disable event, creates
 * metrics and starts the reader and writer threads before marking the port open. Disable hands
 * over to DisableCore.
 */
using System.Runtime.Versioning;

using DorneBex.Core.IO.Ports;

using Microsoft.Extensions.Logging;
using static Windows.Win32.PInvoke;

using Windows.Win32;
using Windows.Win32.Foundation;

namespace DorneBex.Core.Windows.IO;

public partial class NativeSerialPort
{
	public string PortName { get; set; } = string.Empty;

	public NativeSerialPort(ILogger<NativeSerialPort> logger)
	{
		Logger = logger ?? throw new ArgumentNullException(nameof(logger));

		// The event is manual-reset and starts unset. CancelIo sets it, Enable resets it, and both
		// worker threads wait on it.
		_disableEvent = CreateEvent(default, true, false, default);
	}

	public NativeSerialPort(string portName, int baudRate, ILogger<NativeSerialPort> logger) : this(logger)
	{
		PortName = portName;
		BaudRate = baudRate;
	}

	protected ILogger<NativeSerialPort> Logger { get; }

	public int BaudRate { get; set; }

	public bool IsOpen
	{
		get => Volatile.Read(ref _isOpen);
		private set => Volatile.Write(ref _isOpen, value);
	}

	public bool CDHolding { get; private set; }

	public bool BreakState => false;

	public event EventHandler<SerialPortErrorReceivedEventArgs>? ErrorReceived;
	public event EventHandler<SerialPortPinChangedEventArgs>? PinChanged;
	public event EventHandler<SerialPortChangedEventArgs>? PortChanged;

	public async Task Disable()
	{
		await _connectionLock.WaitAsync()
			.ConfigureAwait(false);

		try
		{
			await DisableCore()
				.ConfigureAwait(false);
		}
		finally
		{
			_connectionLock.Release();
		}
	}

	public async Task Enable(ISerialDataReceiver serialDataReceiver)
	{
		await _connectionLock.WaitAsync()
			.ConfigureAwait(false);

		try
		{
			// An already open port is left as it is and keeps its current data receiver.
			if (IsOpen)
				return;

			_dataReceiver = serialDataReceiver;

			_handle = GetHandle();
			PrepareHandle(_handle);

			ConfigurePort(_handle);
			// Without this reset, a disable signal left over from the last close would stop the
			// new workers at once.
			CheckError(ResetEvent(_disableEvent), nameof(ResetEvent));

			var metrics = new SerialPortMetrics(PortName);
			_metrics = metrics;
			metrics.RecordPortOpened();

			_readerCompletion =
				new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			_ioCancellationTokenSource = new CancellationTokenSource();

			_readerThread = new Thread(
				() => ReadContinuously(_handle, _disableEvent, metrics, _ioCancellationTokenSource.Token))
			{
				Name = "NativeSerialPort Read " + PortName,
				IsBackground = true,
				Priority = ThreadPriority.AboveNormal
			};
			_readerThread.Start();

			_writerCompletion =
				new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			_writeRequests = [];

			_writerThread = new Thread(() =>
				WriteContinuously(_writeRequests, _handle, _disableEvent, metrics, _ioCancellationTokenSource.Token))
			{
				Name = "NativeSerialPort Write " + PortName,
				IsBackground = true,
				Priority = ThreadPriority.AboveNormal
			};
			_writerThread.Start();

			// IsOpen becomes true only after both threads have started.
			IsOpen = true;
			PortChanged?.Invoke(this,
				new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, false));

		}
		catch
		{
			// Exceptions from DisableCore are ignored so that the opening error is rethrown.
			// DisableCore returns at once when IsOpen is still false.
			try
			{
				// Try to clean up from errors opening the port
				await DisableCore()
					.ConfigureAwait(false);
			}
			catch
			{
				// Ignore any errors closing the port
			}

			throw;
		}
		finally
		{
			_connectionLock.Release();
		}
	}
}
