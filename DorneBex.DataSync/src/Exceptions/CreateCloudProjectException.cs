using System.Net;

namespace DorneBex.DataSync.Exceptions;

/// <summary>
/// Thrown when the project-create POST to the cloud service fails,
/// or when the cloud's response can't be parsed into a usable
/// <c>CloudProject</c>.
/// </summary>
public class CreateCloudProjectException : Exception
{
    /// <summary>
    /// Also set when the request succeeded but the response could not be parsed, so a success code
    /// here does not mean the POST itself failed.
    /// </summary>
    public HttpStatusCode StatusCode { get; }
    public string ResponseContent { get; }

    public CreateCloudProjectException(string message, HttpStatusCode statusCode, string responseContent)
        : base(message)
    {
        StatusCode = statusCode;
        ResponseContent = responseContent;
    }
}
