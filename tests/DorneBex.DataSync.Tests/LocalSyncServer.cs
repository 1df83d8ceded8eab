/*
 * Runs a small HTTP server on a free loopback port, standing in for the sync service. The
 * constructor starts a background loop that reads each request and logs its method and path in
 * Requests. Answer builds the reply. A matching entry in Failures wins first, then the
 * pending-count route, then per-table GET, DELETE and write routes. Tests set Pullable and
 * Failures before syncing and read Requests afterwards. Dispose stops the listener, which ends the
 * loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace DorneBex.DataSync.Tests;

/// <summary>
/// A sync service on 127.0.0.1 for the tests: it echoes pushed items back with a version, answers
/// the pending-pull count and serves the items a test puts in <see cref="Pullable"/>.
/// </summary>
internal sealed class LocalSyncServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    public LocalSyncServer()
    {
        // Port 0 lets the OS choose a free port. The probe is stopped so HttpListener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Uri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Uri.ToString());
        _listener.Start();
        _loop = Task.Run(Serve);
    }

    public Uri Uri { get; }

    /// <summary>Method and path of every request, in order.</summary>
    public List<string> Requests { get; } = [];

    /// <summary>Items returned by a pull of each table.</summary>
    public Dictionary<string, List<JObject>> Pullable { get; } = [];

    /// <summary>Status answered for a request whose method and path start with the key.</summary>
    public Dictionary<string, HttpStatusCode> Failures { get; } = [];

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var request = context.Request;
            var path = request.Url!.AbsolutePath;
            var body = await new StreamReader(request.InputStream).ReadToEndAsync();
            // Locked because the test reads Requests on another thread while the loop appends.
            lock (Requests) Requests.Add($"{request.HttpMethod} {path}");

            var (status, answer) = Answer(request.HttpMethod, path, body);
            context.Response.StatusCode = (int)status;
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (HttpStatusCode, string) Answer(string method, string path, string body)
    {
        // Matched by prefix. The key "DELETE /tables/uinta_record/" matches a delete of any id in
        // that table. When nothing matches, FirstOrDefault yields a pair with a null Key.
        var failure = Failures.FirstOrDefault(f => $"{method} {path}".StartsWith(f.Key));
        if (failure.Key != null)
            return (failure.Value, "{}");

        if (path == "/tables/pending")
        {
            // The body is a JSON array of objects with a TableName. Each table is answered with
            // its Pullable count, or 0 when it has none.
            var tables = JArray.Parse(body).Select(t => t.Value<string>("TableName")!);
            return (HttpStatusCode.OK, new JArray(tables.Select(t => new JObject
            {
                ["TableName"] = t,
                ["Count"] = Pullable.GetValueOrDefault(t)?.Count ?? 0,
            })).ToString());
        }

        // "/tables/uinta_record" splits into "", "tables" and "uinta_record", so index 2 is the
        // table.
        var table = path.Split('/')[2];
        switch (method)
        {
            case "GET":
                // Items are not removed, so a repeated pull returns the same items.
                var items = Pullable.GetValueOrDefault(table) ?? [];
                return (HttpStatusCode.OK, new JObject { ["items"] = new JArray(items) }.ToString());
            case "DELETE":
                return (HttpStatusCode.NoContent, "");
            // Any other method echoes the body with a version and updatedAt added. POST answers
            // 201 and the others answer 200.
            default:
                var item = JObject.Parse(body);
                item["version"] = "v1";
                item["updatedAt"] = "2024-05-01T10:00:00.000Z";
                return (method == "POST" ? HttpStatusCode.Created : HttpStatusCode.OK, item.ToString());
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        // Waits up to five seconds for the loop to finish after the listener has stopped.
        _loop.Wait(TimeSpan.FromSeconds(5));
    }
}
