/*
 * Event argument that hands a single exception to event handlers.
 */
namespace DorneBex.Core
{
    public class ExceptionEventArgs(Exception exception) : EventArgs
    {
        public Exception Exception { get; } = exception;
    }
}
