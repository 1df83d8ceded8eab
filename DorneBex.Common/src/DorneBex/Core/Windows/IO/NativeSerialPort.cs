/*
 * Declares the Windows serial port class and its source-generated log messages, one method for
 * each condition that the reader, writer and shutdown paths log. Native and loop failures log at
 * Error level, while writer-stop and drain problems log at Warning.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Threading.Channels;

using DotNext;
using DotNext.Diagnostics;
using DotNext.Threading.Tasks;

using DorneBex.Core.IO.Ports;
using Microsoft.Extensions.Logging;
using static Windows.Win32.PInvoke;

using Windows.Win32.Devices.Communication;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;

using Microsoft.Extensions.ObjectPool;

using SafeFileHandle = Microsoft.Win32.SafeHandles.SafeFileHandle;

namespace DorneBex.Core.Windows.IO;

[SupportedOSPlatform("windows")]
public partial class NativeSerialPort : ISerialPort, IDisposable, IAsyncDisposable
{
	private static partial class Log
	{
		/// <summary>
		/// CheckError logs this with the method name and the Win32 last-error code just before it
		/// throws.
		/// </summary>
		[LoggerMessage(
			Level = LogLevel.Error,
			Message = "Native error occurred while executing {Method} with code {LastError}")]
		public static partial void NativeError(ILogger<NativeSerialPort> logger, string method, int lastError);

		[LoggerMessage(
			Level = LogLevel.Error,
			Message = "An error occurred during read")]
		public static partial void ReadLoopError(ILogger<NativeSerialPort> logger, Exception ex);

		[LoggerMessage(
			Level = LogLevel.Error,
			Message = "An error occurred while waiting for the serial port to stop reading data")]
		public static partial void ReaderStopError(ILogger<NativeSerialPort> logger, Exception ex);

		[LoggerMessage(
			Level = LogLevel.Error,
			Message = "An error occurred while releasing the serial port handle")]
		public static partial void ReleaseHandleError(ILogger<NativeSerialPort> logger, Exception ex);

		/// <summary>
		/// Logged when waiting for the writer throws, either during shutdown or after a reader
		/// fault.
		/// </summary>
		[LoggerMessage(
			Level = LogLevel.Warning,
			Message = "An error occurred while waiting for the serial port to stop writing data")]
		public static partial void WriterStopError(ILogger<NativeSerialPort> logger, Exception ex);

		/// <summary>
		/// Used by the reader and writer drains, naming the operation as WaitCommEvent, ReadFile or
		/// WriteFile.
		/// </summary>
		[LoggerMessage(
			Level = LogLevel.Warning,
			Message = "Failed to drain pending overlapped I/O for {Operation}")]
		public static partial void OverlappedDrainError(ILogger<NativeSerialPort> logger, Exception ex, string operation);

		[LoggerMessage(
			Level = LogLevel.Error,
			Message = "An error occurred during write")]
		public static partial void WriteLoopError(ILogger<NativeSerialPort> logger, Exception ex);
	}
}
