using System.Net;

namespace DorneBex.DataSync;

/// <summary>
/// Exception thrown when the blob storage request fails.
/// </summary>
public class BlobAccessException : Exception
{
    /// <summary>
    /// Creates an instance of <see cref="BlobAccessException"/>
    /// </summary>
    /// <param name="message">Exception Message</param>
    /// <param name="statusCode">Failed HTTP request's status code</param>
    public BlobAccessException(string message, HttpStatusCode statusCode) : base(message)
    {
        // The status code is kept so callers can tell a 422 from other failures without parsing
        // the message.
        StatusCode = statusCode;
    }

    /// <summary>
    /// Indicates the request's HTTP status code.
    /// </summary>
    public HttpStatusCode StatusCode { get; }
}
