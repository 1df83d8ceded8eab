using System;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Commands;

/// <summary>
/// Tracks one command: pending until complete, then either Exception or success. Retry asks for a
/// resend.
/// </summary>
public interface IDeviceCommandResult : IDisposable
{
	/// <summary>
	/// Identifier used to match replies to this command.
	/// </summary>
	string CommandId { get; }

	/// <summary>
	/// When the command has completed, this is time taken, in seconds, to get there.  Null
	/// when it is pending.
	/// </summary>
	TimeSpan? CompletionTime { get; }

	/// <summary>
	/// Set when the command failed; null on success or while pending.
	/// </summary>
	Exception? Exception { get; }

	/// <summary>
	/// True once a retry or fail decision has been made after an error.
	/// </summary>
	bool HasErrorDecision { get; }

	bool IsComplete { get; }

	bool IsPending { get; }

	bool Retry { get; }
}
