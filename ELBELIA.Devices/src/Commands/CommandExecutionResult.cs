/*
 * Three outcomes a command execution can report: success, still pending, or error.
 */
namespace ELBELIA.Devices.Commands
{
    public enum CommandExecutionResult
    {
        Success,
        Pending,
        Error
    }
}
