using System;
using System.Net;

namespace DorneBex.Core.Licensing;

/// <summary>
/// Represents an exception that occurred while activating with a remote license server.
/// </summary>
public class LicenseServiceException : Exception
{
    /// <summary>
    /// Each value needs a message in ConvertToMessage; a value added here without one makes the
    /// constructor throw ArgumentOutOfRangeException.
    /// </summary>
    public enum StatusCodes
    {
        Unknown,
        NotActivated,
        Expired,
        DeviceDeauthorized,
        HttpError,
        InvalidResponse,
        NetworkError,
        ActivationsExceeded,
    }

    /// <summary>
    /// The message always comes from the status code; the server text is kept separately in
    /// ResultContent.
    /// </summary>
    public LicenseServiceException(StatusCodes statusCode, string resultContent = null, HttpStatusCode? httpStatusCode = null, Exception innerException = null)
        : base(ConvertToMessage(statusCode), innerException)
    {
        ResultContent = resultContent;
        StatusCode = statusCode;
        HttpStatusCode = httpStatusCode;
    }

    /// <summary>
    /// Gets the http status code from the response from the server, if available.
    /// </summary>
    public HttpStatusCode? HttpStatusCode { get; }

    /// <summary>
    /// Gets the <see cref="StatusCodes" />.
    /// </summary>
    public StatusCodes StatusCode { get; }

    /// <summary>
    /// Gets the resulting contents of the response, if available.
    /// </summary>
    protected string ResultContent { get; }

    private static string ConvertToMessage(StatusCodes statusCode)
    {
        return statusCode switch
        {
            StatusCodes.Unknown => "An unknown error occurred",
            StatusCodes.NotActivated => "The license is not activated",
            StatusCodes.Expired => "The license has expired",
            StatusCodes.DeviceDeauthorized => "The device has been deauthorized",
            StatusCodes.HttpError => "An HTTP error occurred",
            StatusCodes.InvalidResponse => "Invalid response from server",
            StatusCodes.NetworkError => "The license service was unreachable",
            StatusCodes.ActivationsExceeded => "Too many activations for this software key",
            _ => throw new ArgumentOutOfRangeException(nameof(statusCode), statusCode, null),
        };
    }
}
