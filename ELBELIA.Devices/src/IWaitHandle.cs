namespace ELBELIA.Devices;

/// <summary>
/// Defines the interface for wait handle waiters
/// </summary>
public interface IWaitHandle
{
	/// <summary>
	/// Waits for the completion (set) of the event or <paramref name="timeout"/> seconds
	/// to elapse
	/// </summary>
	bool WaitOne(int timeout);
}
