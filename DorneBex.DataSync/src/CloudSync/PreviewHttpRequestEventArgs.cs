/*
 * Event data that hands an outgoing HTTP request and its cancellation token to preview handlers.
 */
using System.Net.Http;

namespace DorneBex.DataSync.CloudSync;

/// <summary>
/// Event arguments for HTTP request preview events.
/// </summary>
public class PreviewHttpRequestEventArgs : SimpleAsyncEventArgs
{
    public HttpRequestMessage Request { get; }

    public CancellationToken CancellationToken { get; }

    /// <summary>
    /// Stays null when the request should go out normally; if a handler sets it, that response is
    /// returned without a network call.
    /// </summary>
    public HttpResponseMessage? Response { get; set; }

    public PreviewHttpRequestEventArgs(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Request = request;
        CancellationToken = cancellationToken;
    }
}
