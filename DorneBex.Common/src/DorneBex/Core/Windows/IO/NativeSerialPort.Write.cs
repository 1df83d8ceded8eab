/*
 * Public write overloads, each of which queues one request and awaits it until the writer thread
 * finishes, cancels or faults it. The using declaration returns the request to the pool once the
 * await ends, even when it throws.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

using DotNext.Diagnostics;

using DorneBex.Core.IO.Ports;
using Microsoft.Extensions.Logging;

using static Windows.Win32.PInvoke;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics.CodeAnalysis;

using SafeFileHandle = Microsoft.Win32.SafeHandles.SafeFileHandle;

namespace DorneBex.Core.Windows.IO;

public partial class NativeSerialPort
{
	public async ValueTask Write(ReadOnlyMemory<byte> data)
	{
		if (!IsOpen)
			throw new InvalidOperationException("The port was not open");

		var request = QueueWrite(data);

		using var _ = request;

		await request.CreateTask(Timeout.InfiniteTimeSpan, CancellationToken.None);
	}

	public async ValueTask Write(byte[] data, int offset, int length)
	{
		if (!IsOpen)
			throw new InvalidOperationException("The port was not open");

		var request = QueueWrite(data.AsMemory().Slice(offset, length));

		using var _ = request;

		await request.CreateTask(Timeout.InfiniteTimeSpan, CancellationToken.None);
	}

	public async ValueTask Write(string text)
	{
		var byteCount = Encoding.UTF8.GetByteCount(text);
		// Rent may return a larger array, so only byteCount bytes are queued; the array returns to
		// the pool only after the write has completed.
		var byteBuffer = ArrayPool<byte>.Shared.Rent(byteCount);

		try
		{
			Encoding.UTF8.GetBytes(text, byteBuffer);

			var request = QueueWrite(byteBuffer.AsMemory(0, byteCount));

			using var _ = request;

			await request.CreateTask(Timeout.InfiniteTimeSpan, CancellationToken.None);
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(byteBuffer);
		}
	}
}
