/*
 * Disposal runs once: Dispose and DisposeAsync both swap _disposed to 1 and return if it was
 * already set. Each path closes an open port and then releases the handle, the disable event and
 * the connection lock; Dispose(false) does nothing.
 */
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;

using Windows.Win32;

namespace DorneBex.Core.Windows.IO;

public partial class NativeSerialPort
{
	public void Dispose()
	{
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
			return;

		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (!disposing)
			return;

		if (IsOpen)
			DisableSync();

		ReleaseHandle();
		_disableEvent.Dispose();
		_connectionLock.Dispose();
	}

	public async ValueTask DisposeAsync()
	{
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
			return;

		await DisposeAsyncCore().ConfigureAwait(false);

		Dispose(false);
		GC.SuppressFinalize(this);
	}

	protected virtual async ValueTask DisposeAsyncCore()
	{
		if (IsOpen)
			await Disable().ConfigureAwait(false);

		ReleaseHandle();
		_disableEvent.Dispose();
		_connectionLock.Dispose();
	}
}
