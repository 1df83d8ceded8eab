using System.Net;
using System.Net.Http;

namespace DorneBex.Licensing.Ioc;

public static class HttpRequestExceptionExtensions
{
    private const string StatusCodeKeyName = "StatusCode";

    /// <summary>
    /// Used to put a http status code into an <see cref="HttpRequestException"/>, since HttpRequestException doesn't allow for you to add a special status code.
    /// This always returns false so can be used in a 'when' clause since the exception was never thrown.
    /// </summary>
    /// <param name="httpStatusCode">Http status code</param>
    /// <returns>Always false</returns>
    internal static bool SetStatusCode(this HttpRequestException httpRequestException, HttpStatusCode httpStatusCode)
    {
        // Data is written while the exception filter runs, before the stack unwinds, so any catch
        // higher up sees the status code.
        httpRequestException.Data[StatusCodeKeyName] = httpStatusCode;
        return false;
    }

    /// <summary>
    /// Returns the status code of the http request, if it isn't specified null is returned
    /// </summary>
    public static HttpStatusCode? GetStatusCode(this HttpRequestException httpRequestException)
    {
        // Any other Data entry makes Count nonzero; in that case a missing key reads as null, and
        // a non-status value under the key throws on the cast.
        if (httpRequestException.Data.Count <= 0)
        {
            return null; // not specified
        }

        return (HttpStatusCode?)httpRequestException.Data[StatusCodeKeyName];
    }
}
