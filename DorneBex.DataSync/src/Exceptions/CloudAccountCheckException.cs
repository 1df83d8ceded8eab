/*
 * Reports a failed cloud-account check, either from an HTTP reply, with its status and body in the
 * message, or by wrapping another exception.
 */
using System.Net;

namespace DorneBex.DataSync.Exceptions;

public class CloudAccountCheckException : Exception
{
    public CloudAccountCheckException(HttpStatusCode statusCode, string responseContent) : base($"Failed to check if user has cloud account. StatusCode: {statusCode}. Response: {responseContent}")
    {
    }

    public CloudAccountCheckException(Exception ex) : base("Failed to check for user cloud account", ex)
    {
    }
}
