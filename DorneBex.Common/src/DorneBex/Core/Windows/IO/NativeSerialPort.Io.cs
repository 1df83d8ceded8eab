/*
 * Queues writes for the writer thread and carries them out. Callers wrap their data in a pooled
 * WriteRequest and add it to a BlockingCollection. The writer thread takes requests in order,
 * issues overlapped WriteFile calls until every byte is written, and then completes, cancels or
 * faults each request. The disable event, a one second limit and cancellation each end a pending
 * write with CancelIoEx followed by a blocking GetOverlappedResult.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Channels;

using DotNext;
using DotNext.Diagnostics;
using DotNext.Threading.Tasks;

using DorneBex.Core.IO.Ports;
using Microsoft.Extensions.Logging;

using static Windows.Win32.PInvoke;

using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Microsoft.Extensions.ObjectPool;
using Microsoft.Win32.SafeHandles;

using SafeFileHandle = Microsoft.Win32.SafeHandles.SafeFileHandle;

namespace DorneBex.Core.Windows.IO;

public partial class NativeSerialPort
{
	/// <summary>
	/// Pooled completion source that carries the bytes to write; the caller awaits it and then
	/// disposes it to return it to the pool.
	/// </summary>
	private sealed class WriteRequest : ValueTaskCompletionSource, IDisposable
	{
		private static readonly ObjectPoolProvider PoolProvider =
			new DefaultObjectPoolProvider();

		private static readonly ObjectPool<WriteRequest> Pool =
			PoolProvider.Create<WriteRequest>();

		private ReadOnlyMemory<byte> _data;
		private int _returned;

		public WriteRequest() : base(true)
		{
		}

		public Timestamp QueuedTimestamp { get; private set; }

		public void Dispose()
		{
			// The CompareExchange lets only the first Dispose per rental clear the data, cancel
			// any awaiter and return the object, so one rental is never pooled twice.
			if (Interlocked.CompareExchange(ref _returned, 1, 0) != 0)
				return;

			_data = default;
			TrySetCanceled(CancellationToken.None);
			Pool.Return(this);
		}

		public ReadOnlySpan<byte> GetData()
		{
			return _data.Span;
		}

		public static WriteRequest Get(ReadOnlyMemory<byte> data)
		{
			var result = Pool.Get();
			// Clearing the returned flag and resetting the completion source make a pooled
			// instance act like a new one.
			result._returned = 0;
			result.Reset();
			result.AttachData(data);
			return result;
		}

		private void AttachData(ReadOnlyMemory<byte> data)
		{
			_data = data;
			QueuedTimestamp = new Timestamp();
		}
	}
}

public partial class NativeSerialPort
{
	/// <summary>
	/// The read limit bounds each wait in the reader loop, and the write limit bounds each wait on
	/// a single WriteFile.
	/// </summary>
	private const int ReadTimeoutMilliseconds = 10_000;
	private const int WriteTimeoutMilliseconds = 1_000;

	/// <summary>
	/// Single-slot semaphore that serialises Enable, Disable and the disposal paths.
	/// </summary>
	private readonly SemaphoreSlim _connectionLock = new(1, 1);
	private readonly SafeFileHandle _disableEvent;

	private int _disposed;
	private ISerialDataReceiver _dataReceiver = default!;
	private SafeFileHandle _handle = default!;
	private CancellationTokenSource? _ioCancellationTokenSource;

	private SerialPortMetrics? _metrics;
	private TaskCompletionSource<bool>? _readerCompletion;
	private Thread _readerThread = default!;
	private TaskCompletionSource<bool>? _writerCompletion;

	private BlockingCollection<WriteRequest>? _writeRequests;

	private Thread? _writerThread;

	private bool _isOpen;

	private WriteRequest QueueWrite(ReadOnlyMemory<byte> data)
	{
		var target = _writeRequests;
		if (target is null || target.IsAddingCompleted)
		{
			throw new InvalidOperationException("The write request could not be queued");
		}

		var request = WriteRequest.Get(data);
		if (target.TryAdd(request))
		{
			_metrics?.WriteQueued();
			return request;
		}

		request.Dispose();
		throw new InvalidOperationException("The write request could not be queued");
	}

	/// <summary>
	/// Cancels a write still pending on the port and waits for it, so the kernel stops using the
	/// overlapped struct on the writer's stack; failures are logged like the reader's drains.
	/// </summary>
	private unsafe void DrainPendingWrite(HANDLE portHandle, SafeFileHandle handle, NativeOverlapped* writeOverlapped, ref bool writeInProgress)
	{
		if (!writeInProgress)
			return;

		try
		{
			_ = CancelIoEx(portHandle, writeOverlapped);
			_ = GetOverlappedResult(handle, *writeOverlapped, out _, true);
		}
		catch (Exception ex)
		{
			Log.OverlappedDrainError(Logger, ex, "WriteFile");
		}
		finally
		{
			writeInProgress = false;
		}
	}

	private unsafe void WriteContinuously(
		BlockingCollection<WriteRequest> writeRequests,
		SafeFileHandle handle,
		SafeFileHandle disableEvent,
		SerialPortMetrics metrics,
		CancellationToken token)
	{
		var handleAdded = false;
		var disableEventAdded = false;
		var writeOverlapped = new NativeOverlapped();
		var writeInProgress = false;
		var portHandle = new HANDLE();

		try
		{
			handle.DangerousAddRef(ref handleAdded);
			if (!handleAdded)
				throw new InvalidOperationException("Registering the port handle failed");

			portHandle = new HANDLE(handle.DangerousGetHandle());

			disableEvent.DangerousAddRef(ref disableEventAdded);
			if (!disableEventAdded)
				throw new InvalidOperationException("Registering the disable event failed");

			using var writeEvent = CreateEvent(default, true, false, null);
			var disableHandle = new HANDLE(disableEvent.DangerousGetHandle());
			var writeEventHandle = new HANDLE(writeEvent.DangerousGetHandle());
			writeOverlapped.EventHandle = writeEventHandle;
			HANDLE[] waitHandles = [ writeEventHandle, disableHandle ];

			// The enumeration blocks until a request arrives and ends once adding is completed and
			// the queue is empty. It throws OperationCanceledException when the token is
			// cancelled, and the outer catch absorbs it.
			foreach (var request in writeRequests.GetConsumingEnumerable(token))
			{
				if (token.IsCancellationRequested)
				{
					request.TrySetCanceled(token);
					continue;
				}

				try
				{
					var queueLatencyMs = request.QueuedTimestamp.Elapsed.TotalMilliseconds;
					var data = request.GetData();
					var written = 0;

					// Partial writes resume where they stopped: if 60 of 100 bytes complete, the
					// next WriteFile starts at data[60..].
					while (written < data.Length)
					{
						var writeStopwatch = new Timestamp();
						CheckError(WriteFile(handle, data[written..], null, &writeOverlapped), nameof(WriteFile));
						writeInProgress = true;

						var signal = WaitForMultipleObjectsEx(
							waitHandles,
							false,
							WriteTimeoutMilliseconds,
							true);

						// Index 1 is the disable event, which CancelIo sets.
						var disableSignaled = signal == WAIT_EVENT.WAIT_OBJECT_0 + 1;
						var timedOut = signal == WAIT_EVENT.WAIT_TIMEOUT;

						uint writeBytes;
						if (disableSignaled)
						{
							_ = CancelIoEx(portHandle, &writeOverlapped);
							_ = GetOverlappedResult(handle, writeOverlapped, out _, true);
							writeInProgress = false;
							throw new OperationCanceledException("The port is being disabled");
						}

						if (timedOut)
						{
							_ = CancelIoEx(portHandle, &writeOverlapped);
							_ = GetOverlappedResult(handle, writeOverlapped, out _, true);
							writeInProgress = false;
							metrics.RecordWriteTimeout();
							throw new TimeoutException("The port write operation timed out");
						}

						CheckError(GetOverlappedResult(handle, writeOverlapped, out writeBytes, true), nameof(GetOverlappedResult));
						writeInProgress = false;
						written += (int)writeBytes;
						metrics.RecordWrite((int)writeBytes, writeStopwatch.Elapsed.TotalMilliseconds);
					}

					request.TrySetResult();
					metrics.WriteCompleted(queueLatencyMs);
				}
				catch (OperationCanceledException)
				{
					// The pending write is drained first. Then only this request ends, as
					// cancelled or faulted, and the loop goes on to the next one.
					DrainPendingWrite(portHandle, handle, &writeOverlapped, ref writeInProgress);
					request.TrySetCanceled(CancellationToken.None);
				}
				catch (Exception ex)
				{
					DrainPendingWrite(portHandle, handle, &writeOverlapped, ref writeInProgress);
					metrics.RecordWriteError("exception");
					request.TrySetException(ex);
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			Log.WriteLoopError(Logger, ex);
		}
		finally
		{
			DrainPendingWrite(portHandle, handle, &writeOverlapped, ref writeInProgress);

			if (disableEventAdded)
				disableEvent.DangerousRelease();

			if (handleAdded)
				handle.DangerousRelease();

			// Lets DisableCore know that the writer has finished.
			_writerCompletion?.TrySetResult(true);
		}
	}
}
