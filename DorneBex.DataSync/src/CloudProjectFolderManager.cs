/*
 * Sends folder rename, move and delete requests for cloud projects to the backend as authenticated
 * JSON POSTs. UpdateFolder picks a rename or move request by isRename, DeleteFolder builds a
 * delete request, and both go through SendFolderRequestAsync, which gets a bearer token on each
 * call and throws on a failed status.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

using Newtonsoft.Json;

namespace DorneBex.DataSync;

/// <inheritdoc cref="ICloudProjectFolderManager"/>
public class CloudProjectFolderManager : ICloudProjectFolderManager
{
    private readonly HttpClient _httpClient;
    private readonly IAuthorizationTokenProvider _authorizationTokenProvider;

    /// <inheritdoc/>
    public CloudProjectFolderManager(IAuthorizationTokenProvider authorizationTokenProvider)
    {
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Add("ZUMO-API-VERSION", "3.0.0");
        _authorizationTokenProvider = authorizationTokenProvider;
    }

    /// <inheritdoc/>
    public Task UpdateFolder(string? oldPath, string? updatedPath, List<string> cloudProjectIds, bool isRename)
    {
        if (isRename)
        {
            // A null, empty or whitespace old path becomes "/", so oldPath "" renames from the
            // root; updatedPath is passed on unchanged, even when null.
            var renameRequest = new RenameFolderRequest(!string.IsNullOrWhiteSpace(oldPath) ? oldPath : "/", updatedPath, cloudProjectIds);
            return SendFolderRequestAsync(renameRequest, "Folders/Rename");
        }
        else
        {
            var moveRequest = new MoveFolderRequest(!string.IsNullOrWhiteSpace(oldPath) ? oldPath : "/", updatedPath, cloudProjectIds);
            return SendFolderRequestAsync(moveRequest, "Folders/Move");
        }
    }

    /// <inheritdoc/>
    public Task DeleteFolder(string folderPath, List<string> cloudProjectIds)
    {
        var deleteRequest = new DeleteFolderRequest(folderPath, cloudProjectIds);
        return SendFolderRequestAsync(deleteRequest, "Folders/Delete");
    }

    private async Task SendFolderRequestAsync(object requestBody, string endpoint)
    {
        var token = await _authorizationTokenProvider.GetLicensedToken(null);
        // The endpoint is appended directly, so BackendUri must end with a slash for
        // "Folders/Move" to form a valid path.
        var uri = $"{_authorizationTokenProvider.BackendUri}{endpoint}";

        var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var json = JsonConvert.SerializeObject(requestBody);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        // A non-success status throws HttpRequestException, which faults the Task returned to
        // UpdateFolder or DeleteFolder callers.
        response.EnsureSuccessStatusCode();
    }
}
