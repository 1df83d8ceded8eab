/*
 * Value type that records a command's outcome, plus an exception when the command failed.
 */
namespace ELBELIA.Devices.Commands;

public struct CommandExecutionState
{
    public CommandExecutionState(CommandExecutionResult commandState) : this()
    {
        CommandState = commandState;
    }

    /// <summary>
    /// Chains to the result constructor, so a state built from an exception always reports Error.
    /// </summary>
    public CommandExecutionState(Exception exception) : this(CommandExecutionResult.Error)
    {
        Exception = exception;
    }

    public static CommandExecutionState Pending => new(CommandExecutionResult.Pending);

    public static CommandExecutionState Success => new(CommandExecutionResult.Success);

    public CommandExecutionResult CommandState { get; }

    public Exception Exception { get; }
}
