/*
 * Logs each outgoing HTTP request and its response as a handler in an HttpClient pipeline. Method
 * and URI are always logged at Debug level; headers, content headers and bodies are logged only
 * when Trace is enabled. Values of authorization and cookie headers are replaced with asterisks
 * before they reach the log.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Http.Headers;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace DorneBex.DataSync;

internal class LoggingHandler : DelegatingHandler
{
    private readonly ILogger _logger;

    /// <summary>
    /// With this constructor, InnerHandler must be set before the first send, as DelegatingHandler
    /// requires.
    /// </summary>
    public LoggingHandler(ILogger logger)
    {
        _logger = logger;
    }

    public LoggingHandler(HttpMessageHandler innerHandler, ILogger logger)
        : base(innerHandler)
    {
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        _logger.LogDebug("[HTTP] >>> {0} {1}", request.Method, request.RequestUri);

        // Checking Trace first skips enumerating headers and reading the body when tracing is off.
        if (_logger.IsEnabled(LogLevel.Trace))
        {
            PrintHeaders(">>>", request.Headers);
            await PrintContentAsync(">>> REQ CONTENT: ", request.Content);
        }

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (_logger.IsEnabled(LogLevel.Trace))
        {
            _logger.LogTrace("[HTTP] <<< {0} {1}", response.StatusCode, response.ReasonPhrase);
            PrintHeaders("<<<", response.Headers);
            await PrintContentAsync("<<< RESP CONTENT: ", response.Content);
        }

        return response;
    }

    private void PrintHeaders(string prefix, HttpHeaders headers)
    {
        foreach (var header in headers)
        {
            // Header names match case-insensitively; the key is still logged but every value is
            // masked.
            var isSensitive = header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                || header.Key.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
                || header.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
                || header.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase);

            foreach (var val in header.Value)
            {
                _logger.LogTrace("[HTTP] {0} {1}: {2}", prefix, header.Key, isSensitive ? "***" : val);
            }
        }
    }

    /// <summary>
    /// Null content, such as a request with no body, logs nothing, not even content headers.
    /// </summary>
    private async Task PrintContentAsync(string prefix, HttpContent? content)
    {
        if (content != null)
        {
            PrintHeaders(prefix, content.Headers);
            _logger.LogTrace("[HTTP] {0} {1}", prefix, await content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }
}
