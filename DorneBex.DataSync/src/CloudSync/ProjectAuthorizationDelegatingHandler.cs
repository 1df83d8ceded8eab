using System.Net;

namespace DorneBex.DataSync.CloudSync;

/// <summary>
/// Adds the project id, optional template project id and a licensed bearer token to every sync
/// request. After a 401 it evicts the cached token and retries once, only if the refreshed token
/// differs from the one sent.
/// </summary>
public class ProjectAuthorizationDelegatingHandler : DelegatingHandler
{
    internal const string ProjectIdHeader = "uinta-project-id";
    internal const string TemplateProjectIdHeader = "uinta-template-project-id";
    /// <summary>
    /// Lighter policy than the provider default: two attempts 500 apart with no timeout or backoff,
    /// so this handler's own 401 retry does not multiply the provider's retries.
    /// </summary>
    private static readonly ResilienceOptions SyncTokenResilienceOptions = new ResilienceOptions(2, 500, 0, 0);

    public ProjectAuthorizationDelegatingHandler(
        string projectId,
        IAuthorizationTokenProvider authorizationTokenProvider,
        DelegatingHandler? next = null,
        string? masterTemplateProjectId = null)
    {
        // With no next handler the chain ends in a new HttpClientHandler, so this handler can be
        // used on its own.
        InnerHandler = (HttpMessageHandler?)next ?? new HttpClientHandler();
        ProjectId = projectId;
        TokenProvider = authorizationTokenProvider;
        MasterTemplateProjectId = masterTemplateProjectId;
    }

    /// <summary>
    /// Raised before the request is sent to the server.
    /// </summary>
    public event EventHandler<PreviewHttpRequestEventArgs>? PreviewRemoteSyncRequest;

    /// <summary>
    /// Gets the project ID.
    /// </summary>
    public string ProjectId { get; }

    /// <summary>
    /// Gets the ID of the master template project, which is used for sync/technician projects.
    /// </summary>
    public string? MasterTemplateProjectId { get; }

    /// <summary>
    /// Authorization token provider.
    /// </summary>
    public IAuthorizationTokenProvider TokenProvider { get; }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The token is fetched before the preview event, so subscribers see the request with all
        // headers already stamped.
        var token = await TokenProvider.GetLicensedToken(SyncTokenResilienceOptions);
        StampHeaders(request, token);

        // A subscriber may await work through HandlingTask and may short-circuit the network call
        // by setting Response. That response is returned as is, with no 401 handling.
        if (PreviewRemoteSyncRequest is not null)
        {
            var args = new PreviewHttpRequestEventArgs(request, cancellationToken);
            // The event is read again here, so a handler removed since the null check is simply
            // not called.
            PreviewRemoteSyncRequest?.Invoke(this, args);

            if (args.HandlingTask != null)
            {
                await args.HandlingTask;
            }

            if (args.Response != null)
            {
                return args.Response;
            }
        }

        // Buffer the body so the request is replayable for a retry (e.g. after a 401 refresh).
        if (request.Content is not null and not ByteArrayContent)
        {
            // ByteArrayContent can already be read more than once. Other content is buffered so
            // CloneRequestAsync can read it again after the first send has consumed it.
            await request.Content.LoadIntoBufferAsync().ConfigureAwait(false);
        }

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // Stale cached license token: evict the cached token, fetch a fresh one and, if it differs
        // from the token already sent, retry once with it. A refresh failure is rethrown.
        TokenProvider.MarkLicenseTokenAsStale();

        // When the refresh throws, the 401 response is disposed and the exception goes to the
        // caller instead of the response.
        string refreshedToken;
        try
        {
            refreshedToken = await TokenProvider.GetLicensedToken(SyncTokenResilienceOptions).ConfigureAwait(false);
        }
        catch
        {
            response.Dispose();
            throw;
        }

        // The refresh resolved to the token we already sent, so a retry would just 401 again.
        if (string.Equals(refreshedToken, token, StringComparison.Ordinal))
        {
            // The caller gets the original 401 here, undisposed, and owns it.
            return response;
        }

        try
        {
            // Clone replays the original method, URI, version, headers and buffered content
            // before the refreshed token is stamped on it.
            using var retryRequest = await CloneRequestAsync(request).ConfigureAwait(false);
            StampHeaders(retryRequest, refreshedToken);
            return await base.SendAsync(retryRequest, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The first 401 is disposed whether the retry returns or throws. The retry's response
            // belongs to the caller.
            response.Dispose();
        }
    }

    /// <summary>
    /// Project headers are only added when absent, so stamping the same request twice adds no
    /// duplicates. Authorization is always replaced, because the retry carries the old token copied
    /// from the first request.
    /// </summary>
    private void StampHeaders(HttpRequestMessage request, string token)
    {
        if (!request.Headers.Contains(ProjectIdHeader))
        {
            request.Headers.Add(ProjectIdHeader, ProjectId);
        }

        if (MasterTemplateProjectId is not null && !request.Headers.Contains(TemplateProjectIdHeader))
        {
            request.Headers.Add(TemplateProjectIdHeader, MasterTemplateProjectId);
        }

        request.Headers.Remove("Authorization");
        request.Headers.Add("Authorization", $"Bearer {token}");
    }

    /// <summary>
    /// Copies method, URI, version, request headers and content headers into a new message. A
    /// request cannot be sent twice, so the retry needs a fresh one. Content is copied into a new
    /// MemoryStream, which the StreamContent then owns.
    /// </summary>
    private static async Task<HttpRequestMessage> CloneRequestAsync(HttpRequestMessage request)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version,
        };

        if (request.Content is not null)
        {
            var buffer = new MemoryStream();
            try
            {
                await request.Content.CopyToAsync(buffer).ConfigureAwait(false);
            }
            catch
            {
                // If the copy fails, the stream is disposed here because no content owns it yet.
                buffer.Dispose();
                throw;
            }

            // The stream is rewound after the copy, otherwise the retry would send an empty body.
            buffer.Position = 0;
            var content = new StreamContent(buffer);
            foreach (var header in request.Content.Headers)
            {
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            clone.Content = content;
        }

        foreach (var header in request.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        return clone;
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // IsDisposed is set before base disposal, so it reads true even when base disposal throws.
        IsDisposed = true;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Gets a value indicating whether this instance has been disposed.
    /// </summary>
    public bool IsDisposed { get; set; }
}
