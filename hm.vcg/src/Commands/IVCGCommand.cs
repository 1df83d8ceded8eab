/*
 * Describes one CAN command: its key, receiver node and payload, an optional cyclic send interval,
 * and a timeout. The lifecycle runs from Send through ProcessReply to either CompleteCommand or
 * FailCommand, and Reset returns the command to its starting state.
 */
using ELBELIA.Devices.VCG;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Devices.VCG.Commands;

public interface IVCGCommand : IEquatable<IVCGCommand>
{
	public int CommandKey { get; }
	public int? CyclicalSendInterval { get; }
	public IVCGCommunication Device { get; }
	public Exception? Exception { get; }
	public bool FailSilently { get; set; }
	public bool IsHandler { get; }
	public bool IsPending { get; }
	public TimeSpan LastSendElapsed { get; }
	public string Name { get; }
	public bool? OverrideCanRetry { get; set; }
	public string PendingCommandName { get; }
	public byte ReceiverNodeId { get; }
	public CanData SendData { get; }
	public int? Timeout { get; set; }
	public TimeoutProvider TimeoutProvider { get; }
	ValueTask CompleteCommand(bool completedSynchronously = false);
	/// <summary>
	/// Equals and GetHashCode are redeclared with new, so implementers provide them as interface
	/// members. Calls made through an IVCGCommand reference bind to these members.
	/// </summary>
	new bool Equals(object? obj);
	ValueTask FailCommand(Exception ex, bool synchronous = false);
	new int GetHashCode();
	event EventHandler<ErrorEventArgs>? PreviewCommandFailed;
	ValueTask ProcessReply(CanDataReceivedEventArgs args);
	void Reset();
	Task Send();
	/// <summary>
	/// The isRetry overload lets a resend be told apart from a first send.
	/// </summary>
	Task Send(bool isRetry);
}
