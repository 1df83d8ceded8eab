/*
 * Exception type for a project template that fails validation; it can wrap the underlying cause.
 */
namespace DorneBex.DataSync.Template;

public class InvalidTemplateException : Exception
{
    public InvalidTemplateException(string message) : base(message)
    {
    }

    public InvalidTemplateException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
