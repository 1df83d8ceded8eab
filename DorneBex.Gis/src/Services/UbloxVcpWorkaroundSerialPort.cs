/*
 * Drives a serial device through raw Win32 file calls instead of comm events. Enable opens the
 * named port with OpenFile and starts a dedicated thread that loops on blocking ReadFile calls,
 * passes each non-empty chunk to the receiver and pauses 100 ms between reads. Writes call
 * WriteFile synchronously on the same handle from the caller's thread. IsOpen is the shared flag:
 * Enable sets it before the reader starts, and DisableSync clears it first so the loop exits, then
 * waits for the thread and closes the handle.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

using DorneBex.Core.IO.Ports;


namespace DorneBex.Gis.Services
{
	/// <summary>
	/// NOTE: This is just here necessary because ublox VCP port doesn't support USB protocol events.
	/// </summary>
	public sealed class UbloxVcpWorkaroundSerialPort(string? portName) : ISerialPort
	{
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private struct OFSTRUCT
		{
			public readonly byte cBytes;
			public readonly byte fFixedDisk;
			public readonly short nErrCode;
			public readonly short nReserved1;
			public readonly short nReserved2;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
			public readonly char[] szPathName;
		}

		[DllImport("Kernel32.dll", SetLastError = true)]
		static extern bool CloseHandle(IntPtr hObject);

		[DllImport("Kernel32.dll", SetLastError = true)]
		static extern IntPtr OpenFile(string lpFileName, out OFSTRUCT lpReOpenBuff, uint uStyle);

		[DllImport("Kernel32.dll", SetLastError = true)]
		static extern unsafe bool ReadFile(IntPtr hFile, void* lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped);

		[DllImport("Kernel32.dll", SetLastError = true)]
		static extern bool WriteFile(IntPtr hFile, IntPtr lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, IntPtr lpOverlapped);

		[DllImport("Kernel32.dll", SetLastError = true)]
		static extern bool WaitCommEvent(IntPtr hFile, out int lpEventMask, IntPtr lpOverlapped);

		[DllImport("Kernel32.dll", SetLastError = true)]
		static extern bool SetCommMask(IntPtr hFile, int dwEvtMask);

		const int EV_RXCHAR = 0x0001;


		/// <summary>
		/// Serializes Enable and DisableSync so opening and closing cannot interleave; the write
		/// and read paths do not take it.
		/// </summary>
		private readonly object _stateLock = new();

		private ISerialDataReceiver? _dataReceiver;
		private IntPtr _handle;
		private Thread? _thread;

		/// <inheritdoc />
		public Stream BaseStream => throw new NotSupportedException();

		/// <inheritdoc />
		public string? PortName { get; set; } = portName;

		/// <inheritdoc />
		public int BaudRate { get; set; }

		/// <inheritdoc />
		public bool IsOpen { get; private set; }

		/// <inheritdoc />
		public bool CDHolding { get; }

		/// <inheritdoc />
		public bool BreakState { get; }


		/// <inheritdoc />
		public event EventHandler<SerialPortErrorReceivedEventArgs>? ErrorReceived;

		/// <inheritdoc />
		public event EventHandler<SerialPortPinChangedEventArgs>? PinChanged;

		/// <inheritdoc />
		public event EventHandler<SerialPortChangedEventArgs>? PortChanged;


		/// <inheritdoc />
		public Task Disable()
		{
			DisableSync();
			return Task.CompletedTask;
		}

		/// <inheritdoc />
		public Task Enable(ISerialDataReceiver dataReceiver)
		{
			lock (_stateLock)
			{
				if (IsOpen)
				{
					throw new InvalidOperationException("Port is already open.");
				}

				_dataReceiver = dataReceiver;

				OFSTRUCT reOpenBuff;
				const uint style = 0x00000002;	// OF_READWRITE
				// PortName must already be set; with OF_READWRITE the one handle serves both
				// ReadFile and WriteFile, and both zero and -1 count as a failed open.
				_handle = OpenFile(PortName!, out reOpenBuff, style);
				if (_handle == IntPtr.Zero || (int)_handle == -1)
				{
					throw new IOException("Failed to open port.");
				}

				IsOpen = true;

				_thread = new Thread(ReadThread);
				_thread.Start();

				// PortChanged is raised while _stateLock is still held and after the reader has
				// started, so handlers see the port already open.
				PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, false));
			}

			return Task.CompletedTask;
		}

		

		/// <inheritdoc />
		public unsafe ValueTask Write(Memory<byte> data)
		{
			// The memory is pinned so it cannot move during the synchronous WriteFile call.
			using MemoryHandle pin = data.Pin();
			IntPtr ptr = (IntPtr)pin.Pointer;
			if (!WriteFile(_handle, ptr, data.Length, out int numWritten, IntPtr.Zero))
			{
				throw new IOException("Write failed.");
			}

			return ValueTask.CompletedTask;
		}

		/// <inheritdoc />
		public ValueTask Write(ReadOnlyMemory<byte> data)
		{
			// The rented array can be longer than data, so data.Length is passed on rather than
			// the array length; returning it in finally works because the write below finishes
			// before Write returns.
			byte[] dataCopy = ArrayPool<byte>.Shared.Rent(data.Length);
			try
			{
				data.CopyTo(dataCopy);
				return Write(dataCopy, 0, data.Length);
			}
			finally
			{
				ArrayPool<byte>.Shared.Return(dataCopy);
			}
		}

		/// <inheritdoc />
		public ValueTask Write(byte[] data)
		{
			return Write(data, 0, data.Length);
		}

		/// <inheritdoc />
		public ValueTask Write(byte[] data, int offset, int count)
		{
			// The bytes are copied into unmanaged memory so WriteFile gets a stable pointer;
			// offset and count must lie inside data or Marshal.Copy throws before anything is
			// written.
			IntPtr ptr = Marshal.AllocHGlobal(count);
			try
			{
				Marshal.Copy(data, offset, ptr, count);
				if (!WriteFile(_handle, ptr, count, out _, IntPtr.Zero))
				{
					throw new IOException("Write failed.");
				}

				return ValueTask.CompletedTask;
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
		}

		/// <inheritdoc />
		public ValueTask Write(string text)
		{
			return Write(Encoding.UTF8.GetBytes(text));
		}

		/// <inheritdoc />
		public async ValueTask DisposeAsync()
		{
			await Disable().ConfigureAwait(false);
		}

		/// <inheritdoc />
		public void Dispose()
		{
			// Both dispose paths end in DisableSync, which returns at once when the port is not
			// open, so disposing twice or after Disable does nothing more.
			DisableSync();
		}

		private static void ThrowWin32Error()
		{
			int hr = Marshal.GetHRForLastWin32Error();
			Marshal.ThrowExceptionForHR(hr);
		}

		private void DisableSync()
		{
			lock (_stateLock)
			{
				if (!IsOpen)
				{
					return;
				}

				bool joined = false;
				try
				{
					// Clearing IsOpen first makes the read loop stop after its current read or
					// sleep and keeps ReadThread's catch from raising ErrorReceived during this
					// shutdown.
					IsOpen = false;

					joined = _thread!.Join(TimeSpan.FromSeconds(2));

					// The handle is closed even when the 2 s join timed out; in that case the
					// finally waits up to another 5 s for the thread.
					CloseHandle(_handle);
				}
				catch (Exception)
				{
					// ignore
				}
				finally
				{
					if (!joined)
					{
						_thread!.Join(TimeSpan.FromSeconds(5));
					}
				}
			}
		}

		private void RaiseErrorReceived(SerialPortErrorReceivedEventArgs args)
		{
			ErrorReceived?.Invoke(this, args);
		}

		private void RaisePinChange(SerialPortPinChangedEventArgs args)
		{
			PinChanged?.Invoke(this, args);
		}


		private unsafe void ReadThread()
		{
			// A 64 KiB buffer is rented and pinned once for the thread's lifetime, so every
			// ReadFile writes straight into it and returns at most buffSize bytes.
			const int buffSize = 65536;
			using IMemoryOwner<byte> buffOwner = MemoryPool<byte>.Shared.Rent(buffSize);

			using MemoryHandle pin = buffOwner.Memory.Pin();

			try
			{
				while (IsOpen)
				{
					// NOTE: We don't use the event-based approach because it doesn't work with the VCP module 
					if (ReadFile(_handle, pin.Pointer, buffSize, out int numRead, IntPtr.Zero))
					{
						if (numRead > 0)
						{
							// Only the first numRead bytes are passed, as a span that is good only
							// for this call because the next read reuses the buffer.
							_dataReceiver?.ReceiveData(buffOwner.Memory.Slice(0, numRead).Span);
						}
					}
					else
					{
						// Any read failure ends the thread through the catch, which reports it unless
						// Disable closed the port; the port still reports open until Disable.
						ThrowWin32Error();
					}

					if (IsOpen)
					{
						// The pause follows every read, including empty ones, and is skipped once
						// Disable has cleared IsOpen so that shutdown is not held up.
						Thread.Sleep(100);
					}
				}
			}
			catch (Exception)
			{
				if (IsOpen)
				{
					// The event is raised on the reader thread, so handlers run there.
					RaiseErrorReceived(new SerialPortErrorReceivedEventArgs(SerialError.ReadFail));
				}
			}
		}
	}
}
