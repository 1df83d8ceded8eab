/*
 * Opens, configures and shuts down the Windows serial port handle that the reader and writer
 * threads share. GetHandle reuses a live handle or opens the device for exclusive overlapped I/O.
 * ConfigurePort then sets 8 data bits, no parity, one stop bit, the timeouts and the DTR and RTS
 * lines. Shutdown runs CancelIo to wake both workers, waits up to four seconds for each, then
 * CloseOpenedPort releases the handle and reports the port closed.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using DorneBex.Core.IO.Ports;

using Microsoft.Extensions.Logging;

using static Windows.Win32.PInvoke;

using Windows.Win32.Devices.Communication;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;
using Microsoft.Win32.SafeHandles;

using SafeFileHandle = Microsoft.Win32.SafeHandles.SafeFileHandle;

namespace DorneBex.Core.Windows.IO;

public partial class NativeSerialPort
{
	protected virtual void PrepareHandle(SafeFileHandle handle)
	{
		// No additional preparation in the base implementation
	}

	protected virtual void ConfigurePort(SafeFileHandle handle)
	{
		CheckError(GetCommState(handle, out var dcb), nameof(GetCommState));

		// SetCommState needs DCBlength to hold the structure size; every field not set here keeps
		// the value GetCommState returned.
		dcb.DCBlength = (uint) Marshal.SizeOf<DCB>();
		dcb.BaudRate = (uint) BaudRate;
		dcb.Parity = DCB_PARITY.NOPARITY;
		dcb.StopBits = DCB_STOP_BITS.ONESTOPBIT;
		dcb.ByteSize = 8;
		CheckError(SetCommState(handle, dcb), nameof(SetCommState));

		CheckError(GetCommTimeouts(handle, out var timeouts), nameof(GetCommTimeouts));

		// With the interval and multiplier at uint.MaxValue and the constant between zero and
		// uint.MaxValue, Windows completes ReadFile as soon as any byte is available, otherwise
		// waiting for the first byte for up to the constant in milliseconds.
		timeouts.ReadIntervalTimeout = uint.MaxValue;
		timeouts.ReadTotalTimeoutMultiplier = uint.MaxValue;
		timeouts.ReadTotalTimeoutConstant = unchecked(uint.MaxValue - 1);
		// A write may take 1000 ms plus 1 ms per byte, so 64 bytes are allowed 1064 ms.
		timeouts.WriteTotalTimeoutConstant = 1000;
		timeouts.WriteTotalTimeoutMultiplier = 1;
		CheckError(SetCommTimeouts(handle, timeouts), nameof(SetCommTimeouts));

		CheckError(EscapeCommFunction(handle, ESCAPE_COMM_FUNCTION.SETDTR), nameof(EscapeCommFunction));
		CheckError(EscapeCommFunction(handle, ESCAPE_COMM_FUNCTION.SETRTS), nameof(EscapeCommFunction));
	}

	/// <summary>
	/// Returns when the call succeeded, when the last error is listed in ignoreErrors, or when it
	/// is ERROR_IO_PENDING, which means an overlapped call started and completes later; any other
	/// error is logged and thrown.
	/// </summary>
	private void CheckError(bool result, string method, params WIN32_ERROR[] ignoreErrors)
	{
		if (result)
			return;

		var lastError = Marshal.GetLastPInvokeError();
		if (ignoreErrors.Contains((WIN32_ERROR) lastError))
			return;

		const int ERROR_IO_PENDING = 997;
		if (lastError == ERROR_IO_PENDING)
			return;

		Log.NativeError(Logger, method, lastError);
		throw new Win32Exception(lastError);
	}

	private void CancelIo()
	{
		// Completing the queue first stops new writes being accepted. The token ends the workers'
		// loops, and setting the disable event wakes a worker blocked in WaitForMultipleObjectsEx.
		_writeRequests?.CompleteAdding();
		_ioCancellationTokenSource?.Cancel();

		if (_disableEvent.IsInvalid || _disableEvent.IsClosed)
			return;

		SetEvent(_disableEvent);
	}

	private async Task DisableCore(bool waitForWorker = true)
	{
		if (!IsOpen)
			return;

		CancelIo();

		if (waitForWorker && _readerCompletion is not null)
		{
			try
			{
				await _readerCompletion.Task.WithTimeout(TimeSpan.FromSeconds(4))
					.ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Log.ReaderStopError(Logger, ex);
			}
		}

		if (waitForWorker && _writerCompletion is not null)
		{
			try
			{
				await _writerCompletion.Task.WithTimeout(TimeSpan.FromSeconds(4))
					.ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Log.WriterStopError(Logger, ex);
			}
		}

		CloseOpenedPort();
	}

	private void DisableCoreSync(bool waitForWorker = true)
	{
		if (!IsOpen)
			return;

		CancelIo();

		if (waitForWorker && _readerThread is not null)
		{
			try
			{
				// Join returns false rather than throwing on timeout, so a stuck worker delays the
				// close by at most four seconds.
				_readerThread.Join(TimeSpan.FromSeconds(4));
			}
			catch (Exception ex)
			{
				Log.ReaderStopError(Logger, ex);
			}
		}

		if (waitForWorker && _writerThread is not null)
		{
			try
			{
				_writerThread.Join(TimeSpan.FromSeconds(4));
			}
			catch (Exception ex)
			{
				Log.WriterStopError(Logger, ex);
			}
		}

		CloseOpenedPort();
	}

	private void CloseOpenedPort()
	{
		try
		{
			try
			{
				ReleaseHandle();
			}
			catch (Exception ex)
			{
				Log.ReleaseHandleError(Logger, ex);
			}

			IsOpen = false;
			PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, false));

			if (_writeRequests is not null)
			{
				// Enumerating does not remove items; disposing each one cancels any caller still
				// awaiting it and returns it to the pool.
				foreach (var request in _writeRequests)
				{
					request.Dispose();
				}
			}
		}
		finally
		{
			_metrics?.RecordPortClosed();
		}
	}

	private void DisableSync()
	{
		_connectionLock.Wait();

		try
		{
			DisableCoreSync();
		}
		finally
		{
			_connectionLock.Release();
		}
	}

	private SafeFileHandle GetHandle()
	{
		// @formatter:off
		const uint GENERIC_READ  = 0x80000000;
		const uint GENERIC_WRITE = 0x40000000;
		// @formatter:on

		string fileName;

		var handle = _handle;
		if (handle is not null &&
			!handle.IsInvalid &&
			!handle.IsClosed)
		{
			return _handle;
		}

		fileName = GetPortFileName();
		// FILE_SHARE_NONE gives exclusive access, and FILE_FLAG_OVERLAPPED is required by the
		// overlapped ReadFile, WriteFile and WaitCommEvent calls in the workers.
		_handle = CreateFile(fileName,
			GENERIC_READ | GENERIC_WRITE,
			FILE_SHARE_MODE.FILE_SHARE_NONE,
			default,
			FILE_CREATION_DISPOSITION.OPEN_EXISTING,
			FILE_FLAGS_AND_ATTRIBUTES.FILE_FLAG_OVERLAPPED,
			default);

		if (_handle.IsInvalid)
			throw new Win32Exception(Marshal.GetLastPInvokeError());

		return _handle;
	}

	protected virtual string GetPortFileName()
	{
		if (string.IsNullOrEmpty(PortName))
			throw new InvalidOperationException("The port name was empty");

		// The device namespace prefix turns "COM3" into \\.\COM3 and also lets names such as COM10
		// open.
		return $"\\\\.\\{PortName}";
	}
}
