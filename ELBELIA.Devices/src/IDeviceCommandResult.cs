using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ELBELIA.Devices;

/// <summary>
/// Represents an asynchronous device command result
/// </summary>
/// <remarks>
/// This provides an application the ability to check status on device commands without either:<br/>
///	1) Blocking - with the possibility of deadlock<br/>
/// 2) Throwing a timeout exception (as opposed to simple timeout-bail that the legacy did)
/// </remarks>
public interface IDeviceCommandResult
{
	/// <summary>
	/// Gets whether this command has completed (pending==false)
	/// </summary>
	bool IsComplete { get; }

	/// <summary>
	/// Gets whether this command is still pending a response (or error)
	/// </summary>
	bool IsPending { get; }

	/// <summary>
	/// Gets if the command completed successfully
	/// </summary>
	bool CompletedSuccessfully { get; }

	/// <summary>
	/// Gets the time this command took to complete
	/// </summary>
	/// <remarks>
	/// This is a calculated property given the difference of <see cref="SentTimestamp"/> and <see cref="CompletedTimestamp"/>
	/// </remarks>
	TimeSpan? CompletionTime { get; }

	/// <summary>
	/// Gets the key for the command that was sent (or null if nothing was sent)
	/// </summary>
	int? CommandKey { get; }

	/// <summary>
	/// Gets the exception instance which explains why this command failed to complete successfully (or null if none)
	/// </summary>
	Exception Exception { get; }

	/// <summary>
	/// Supports making an awaiter available to non-<see cref="Task"/> classes
	/// </summary>
	TaskAwaiter GetAwaiter();

	/// <summary>
	/// Helper function to simplify configuring awaits.
	/// </summary>
	ConfiguredTaskAwaitable ConfigureAwait(bool continueOnCapturedContext);
}
