// Stand-in for Microsoft.Datasync.Client (not served): sends table requests through the configured handler pipeline.
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Datasync.Client.Offline.Queue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client.Http;

/// <summary>
/// Table routes relative to the endpoint: POST tables/{table} inserts, PUT tables/{table}/{id}
/// replaces, DELETE tables/{table}/{id} deletes, GET tables/{table}?… reads a page of changes.
/// </summary>
public sealed class ServiceHttpClient : IDisposable
{
    private readonly HttpClient _client;

    public ServiceHttpClient(Uri endpoint, IEnumerable<HttpMessageHandler>? pipeline)
    {
        Endpoint = endpoint.AbsoluteUri.EndsWith('/') ? endpoint : new Uri(endpoint.AbsoluteUri + "/");
        _client = new HttpClient(CreatePipeline(pipeline), disposeHandler: false) { BaseAddress = Endpoint };
    }

    public Uri Endpoint { get; }

    /// <summary>
    /// Chains each delegating handler to the next; a last delegating handler without an inner one
    /// gets a plain <see cref="HttpClientHandler"/>.
    /// </summary>
    public static HttpMessageHandler CreatePipeline(IEnumerable<HttpMessageHandler>? handlers)
    {
        var list = handlers?.ToList() ?? new List<HttpMessageHandler>();
        if (list.Count == 0)
            return new HttpClientHandler();

        for (var i = 0; i < list.Count - 1; i++)
        {
            if (list[i] is not DelegatingHandler delegating)
                throw new ArgumentException("Only the last handler of the pipeline may be a non-delegating handler", nameof(handlers));
            delegating.InnerHandler = list[i + 1];
        }

        if (list[^1] is DelegatingHandler { InnerHandler: null } last)
            last.InnerHandler = new HttpClientHandler();
        return list[0];
    }

    public Task<HttpResponseMessage> SendOperationAsync(TableOperationKind kind, string tableName, string itemId, JObject item, CancellationToken cancellationToken)
    {
        var table = "tables/" + Uri.EscapeDataString(tableName);
        var itemPath = table + "/" + Uri.EscapeDataString(itemId);
        var request = kind switch
        {
            TableOperationKind.Insert => new HttpRequestMessage(HttpMethod.Post, table),
            TableOperationKind.Update => new HttpRequestMessage(HttpMethod.Put, itemPath),
            _ => new HttpRequestMessage(HttpMethod.Delete, itemPath),
        };

        if (kind != TableOperationKind.Delete)
        {
            request.Content = new StringContent(item.ToString(Formatting.None), Encoding.UTF8, "application/json");
        }

        // The version the item was read at lets the service refuse a change to a newer copy.
        var version = item.Value<string>("version");
        if (kind != TableOperationKind.Insert && !string.IsNullOrEmpty(version))
        {
            request.Headers.IfMatch.Add(new EntityTagHeaderValue("\"" + version.Trim('"') + "\""));
        }

        return _client.SendAsync(request, cancellationToken);
    }

    public Task<HttpResponseMessage> GetAsync(string relativeOrAbsoluteUri, CancellationToken cancellationToken)
        => _client.GetAsync(relativeOrAbsoluteUri, cancellationToken);

    public void Dispose() => _client.Dispose();
}
