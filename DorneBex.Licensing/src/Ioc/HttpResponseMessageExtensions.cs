using System.Net.Http;

namespace DorneBex.Licensing.Ioc;

public static class HttpResponseMessageExtensions
{
    /// <summary>
    /// Ensures that the http response was successful, else throws <see cref="HttpRequestException"/> that has additional <see cref="HttpRequestException.Data"/>
    /// </summary>
    public static void EnsureSuccessStatusCodeOrPopulateExceptionWithStatusCode(this HttpResponseMessage httpResponseMessage)
    {
        // The filter returns false, so the exception is never caught; it is tagged with the status
        // code and then keeps propagating unchanged.
        try
        {
            // try normal route
            httpResponseMessage.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException httpRequestException) when (httpRequestException.SetStatusCode(httpResponseMessage.StatusCode))
        {
            // should never hit this
        }
    }
}
