namespace DorneBex.Gis.Devices.Commands;

using System;

/// <summary>
/// Outcome of one command: completion, cancellation or failure, plus the time from creation to the
/// first of these.
/// </summary>
public class DeviceCommandResult
{
	private readonly DateTime _created;

	protected internal DeviceCommandResult()
	{
		// Local wall-clock time, so a clock change while the command runs skews CompletionTime.
		_created = DateTime.Now;
	}

	public DeviceCommandResult(string commandKey) : this()
	{
		CommandKey = commandKey;
	}

	public string CommandKey { get; set; }

	/// <summary>
	/// Returns a boolean indicate if the command was able to be executed
	/// successfully and without an Exception.
	/// </summary>
	public bool CompletedSuccessfully => Exception is null && IsComplete && !IsCanceled;

	/// <summary>
	/// Returns the Exception that occurred at the time of command execution.
	/// </summary>
	public Exception Exception { get; private set; }

	/// <summary>
	/// Returns a boolean indicating if the command has been completed yet
	/// or is still in-progress.
	/// </summary>
	public bool IsComplete { get; private set; }

	public bool IsCanceled { get; private set; }

	/// <summary>
	/// Returns the number of milliseconds elapsed between command dispatch and
	/// the receiving of either a positive result or an Exception.
	/// </summary>
	public TimeSpan? CompletionTime { get; private set; }

	private TimeSpan ComputeElapsed()
	{
		return DateTime.Now - _created;
	}

	public void Cancel()
	{
		// ??= keeps the first recorded time, so a later Cancel or Complete does not move it.
		CompletionTime ??= ComputeElapsed();
		IsCanceled = true;
	}

	public virtual void Complete()
	{
		CompletionTime ??= ComputeElapsed();
		IsComplete = true;
	}

	public void Complete(Exception exception)
	{
		CompletionTime ??= ComputeElapsed();
		// A completed result with an exception is not CompletedSuccessfully, since that requires
		// Exception to be null.
		Exception = exception;
		IsComplete = true;
	}
}
