using System.Text;
using System.Text.Json;
using DorneBex.DataSync.Model;

namespace DorneBex.DataSync.CloudSync;

/// <summary>
/// HTTP message handler that skips pushing offline settings (type == 2).
/// Offline-only settings (e.g., device network state) stay local and are never sent to the cloud.
/// </summary>
public class SkipOfflineSettingsPushHandler : DelegatingHandler
{
    /// <summary>
    /// A POST, PUT or DELETE is stopped only when the path contains "uinta_setting" and "_"
    /// followed by the Offline value. Both are plain substring checks.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // This handler only intercepts pushes (POST/PUT/DELETE) to uinta_setting containers.
        // It does NOT affect pulls (GET requests), so offline settings can still be fetched from cloud.
        if ((request.Method == HttpMethod.Post || request.Method == HttpMethod.Put || request.Method == HttpMethod.Delete)
            && (request.RequestUri?.AbsolutePath.Contains("uinta_setting") ?? false)
            && (request.RequestUri?.AbsolutePath.Contains("_" + (int)SettingType.Offline) ?? false))
        {
            bool skip;
            if (request.Content != null)
            {
                // The whole body is parsed as a JSON object. A non-integer "type" makes GetInt32
                // throw, and a non-JSON body makes Parse throw.
                var json = await request.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var item = doc.RootElement;
                skip = ShouldSkipItem(item);
            }
            else
            {
                // DELETE has no body — rely on the offline-only path check.
                skip = request.Method == HttpMethod.Delete;
            }

            if (skip)
            {
                // A stub response that lets the Datasync SDK treat the push as succeeded.
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent("{}", Encoding.UTF8, "application/json")
                };
            }
        }

        // Requests not skipped, including non-offline items on an offline-looking path, reach the
        // server unchanged.
        return await base.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Checks the top-level "type" field. SettingType is an enum (serialized as integer).
    /// Only settings with type == Offline (2) are skipped. Project (0) and Shared (1) pass through.
    /// </summary>
    private static bool ShouldSkipItem(JsonElement item)
    {
        // A missing "type" property means the item is not skipped.
        return item.TryGetProperty("type", out var typeElement) && typeElement.GetInt32() == (int)SettingType.Offline;
    }
}
