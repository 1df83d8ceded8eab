using System.Net;
using System.Net.Http.Json;
using System.Web;

using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

namespace DorneBex.DataSync;

/// <summary>
/// Client for connecting to a blob storage service through the backend API.
/// </summary>
public class BlobStorageClient : IBlobStorageClient
{
    /// <summary>
    /// All requests go through this client, so its base address and the authorization handler apply
    /// to every backend call, including the read and write token requests.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;

    /// <inheritdoc cref="IBlobStorageClient"/>
    public BlobStorageClient(Uri serviceUri, HttpMessageHandler authorizationHandler, ILogger logger)
    {
        _logger = logger;

        _httpClient = new HttpClient(authorizationHandler);
        _httpClient.BaseAddress = serviceUri;
    }

    /// <summary>
    /// Deletes an existing attachment.
    /// </summary>
    /// <param name="id">Guid of an existing attachment.</param>
    public Task DeleteAttachment(string id)
    {
        Dictionary<string, string> parameters = new Dictionary<string, string>
        {
            { "attachmentId", id }
        };

        // The request will throw an exception if it's unsuccessful.
        return Delete(parameters, "Attachments/Delete");
    }

    /// <inheritdoc cref="IBlobStorageClient.DeleteReferenceLayer(string, string)"/>
    public Task<bool> DeleteReferenceLayer(string blobKey, string fileName)
    {
        Dictionary<string, string> parameters = new Dictionary<string, string>
        {
            { "blobKey", blobKey },
            { "fileName", fileName }
        };

        return Delete(parameters, "ProjectReferenceFile/Delete");
    }

    /// <inheritdoc cref="IBlobStorageClient.DownloadAttachment(string, CancellationToken?, IProgress{long}?)"/>
    public async Task<Stream> DownloadAttachment(string attachmentId, CancellationToken? token = null, IProgress<long>? progressHandler = null)
    {
        var parameters = new Dictionary<string, string>()
        {
            { "attachmentId", attachmentId }
        };

        var result = await Download(parameters, "Attachments/read-token", token, progressHandler);
        return result.Item1;
    }

    /// <inheritdoc cref="IBlobStorageClient.AttachmentExists(string, CancellationToken)"/>
    public async Task<bool> AttachmentExists(string attachmentId, CancellationToken token = default)
    {
        var parameters = new Dictionary<string, string>
        {
            { "attachmentId", attachmentId }
        };

        var connectionString = await GetConnectionString(parameters, "Attachments/read-token");
        var client = new BlobClient(new Uri(connectionString));
        var exists = await client.ExistsAsync(token);
        return exists.Value;
    }

    /// <inheritdoc cref="IBlobStorageClient.DownloadReferenceLayer(string, string, string, CancellationToken?, IProgress{long}?)"/>
    public async Task<Response?> DownloadReferenceLayer(string filePath, string fileName, string blobKey, CancellationToken? token = null, IProgress<long>? progressHandler = null)
    {
        Dictionary<string, string> parameters = new Dictionary<string, string>
        {
            { "fileName", fileName },
            { "blobKey", blobKey }
        };

        using FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);

        var result = await Download(parameters, "ProjectReferenceFile/read-token", token, progressHandler, fileStream);
        // The returned stream is the FileStream created above. Disposing it here and then leaving
        // the using block disposes it twice, which FileStream allows.
        await result.Item1.DisposeAsync();
        return result.Item2;
    }

    /// <summary>
    /// Uploads a file/stream as and with the provided attachment id, form trait id and record id.
    /// </summary>
    /// <param name="attachmentId">Generated attachment id that attachment is uploaded as.</param>
    /// <param name="formTraitId">Form trait the file is uploaded for.</param>
    /// <param name="recordId">Record the file is uploaded for.</param>
    /// <param name="stream">Stream with the data the we're uploading.</param>
    /// <returns>True if able to upload.</returns>
    public async Task<bool> Upload(string attachmentId, string formTraitId, string recordId, Stream stream)
    {
        string connectionString = await GetWriteConnectionString(attachmentId, formTraitId, recordId);

        try
        {
            var client = new BlobClient(new Uri(connectionString));
            var response = await client.UploadAsync(stream);
            // Only 201 Created counts as success. Any other successful status returns false.
            return response.GetRawResponse().Status == 201;
        }
        catch(RequestFailedException e)
        when (e.ErrorCode == "BlobAlreadyExists")
        {
            // An existing blob with the same id is treated as a successful upload, so repeating an
            // upload is harmless.
            _logger.LogWarning("Tried uploading an attachment that was already there.");
            return true;
        }
    }

    /// <inheritdoc cref="IBlobStorageClient.IncrementiallyUploadFromFile(string, string, string, string, long, CancellationToken, IProgress{long}?)"/>
    public async Task<BlobContentInfo?> IncrementiallyUploadFromFile(string filePath, string name, string hash, string blobKey, long fileSizeInBytes, CancellationToken cancellationToken, IProgress<long>? uploadProgressHandler = null)
    {
        var parameters = new Dictionary<string, string>
        {
            { "fileName", name },
            { "fileHash", hash },
            { "blobKey", blobKey },
            { "fileSizeInBytes", fileSizeInBytes.ToString() }
        };

        var connectionString = await GetConnectionString(parameters, "ProjectReferenceFile/write-token");

        // Getting the write token takes no token, so cancellation is checked only after it returns
        // and before the upload starts.
        cancellationToken.ThrowIfCancellationRequested();

        var client = new BlobClient(new Uri(connectionString));

        try
        {
            var response = await client.UploadAsync(filePath, new BlobUploadOptions
            {
                ProgressHandler = uploadProgressHandler,
                TransferOptions = new Azure.Storage.StorageTransferOptions
                {
                    MaximumConcurrency = 2,
                    MaximumTransferSize = 4 * 1024 * 1024,
                },
            }, cancellationToken);
            var rawResponse = response.GetRawResponse();
            if (rawResponse.IsError)
            {
                _logger.LogDebug($"error uploading: {rawResponse.Status} - {rawResponse.ReasonPhrase}");
                return null;
            }

            _logger.LogInformation("File uploaded to blob storage: " + name + " => " + blobKey);
            _logger.LogDebug(JsonConvert.SerializeObject(response.Value));
            return response.Value;
        }
        catch (Azure.RequestFailedException ex)
        {
            // Storage failures are logged and turned into a null return. Cancellation and other
            // exceptions still propagate.
            _logger.LogError(ex, "Blob File Upload failed");
        }

        return null;
    }

    /// <summary>
    /// Handles one of the delete endpoints
    /// </summary>
    /// <param name="parameters">Dictionary of parameters that pertain to id/keys & file names</param>
    /// <param name="uriEndpointSegment">Uri endpoint</param>
    private async Task<bool> Delete(Dictionary<string, string> parameters, string uriEndpointSegment)
    {
        // Values are URL-encoded but keys are not, so keys must already be safe to use in a URL.
        var paramstr = string.Join("&", parameters.Select(x => x.Key + "=" + HttpUtility.UrlEncode(x.Value)));
        
        _logger.LogInformation("Deleting " + uriEndpointSegment + " blob with params: " + paramstr);

        var response = await _httpClient.DeleteAsync($"/{uriEndpointSegment}?{paramstr}");

        if (!response.IsSuccessStatusCode)
        {
            // A failure throws instead of returning false, so the returned bool is always true.
            throw new HttpRequestException($"Failed to delete {uriEndpointSegment} with status code: {response.StatusCode}.");
        }

        return true;
    }

    /// <inheritdoc cref="IBlobStorageClient.Download(Dictionary{string, string}, string, CancellationToken?, IProgress{long}?, Stream?)"/>
    public async Task<(Stream, Response?)> Download(Dictionary<string, string> parameters, string uriEndpointSegment, CancellationToken? token = null, IProgress<long>? progressHandler = null, Stream? stream = null)
    {
        // A null token becomes CancellationToken.None, so downloads without a caller token can end
        // only by finishing, failing or hitting the 120 second timeout.
        var cancelationToken = token ?? CancellationToken.None;
        var timeoutInSeconds = 120;
        var getDownloadStreamTask = GetBlobDownloadStream(parameters, uriEndpointSegment, cancelationToken, progressHandler, stream);
        // Checking for cancelation because cloud File.Exists, http hangs so we can't expose a cancelation token, so we check for it between http calls.
        var checkForCancelationAndTimeoutTask = CheckForCancellationAndTimeout(cancelationToken, timeoutInSeconds);
        
        // Whichever finishes first wins. On a timeout the download task is not cancelled and keeps
        // running in the background, still writing into the stream.
        var completedTask = await Task.WhenAny(getDownloadStreamTask, checkForCancelationAndTimeoutTask).ConfigureAwait(false);

        // A cancelled download task is not faulted, so it is excluded here as well; reading Result
        // would throw an AggregateException rather than an OperationCanceledException.
        if (completedTask == getDownloadStreamTask && !getDownloadStreamTask.IsFaulted && !getDownloadStreamTask.IsCanceled)
        {
            return (getDownloadStreamTask.Result.Item1, getDownloadStreamTask.Result.Item2);
        }

        if (getDownloadStreamTask.IsFaulted && getDownloadStreamTask.Exception != null)
        {
            _logger.LogWarning(getDownloadStreamTask.Exception.InnerException, "GetBlobDownloadStream threw an exception");
            // The inner exception is rethrown so callers see the original exception type instead
            // of the AggregateException wrapper.
            throw getDownloadStreamTask.Exception.InnerException!;
        }

        // If the watchdog ended because of cancellation, this raises OperationCanceledException.
        // Only a timeout reaches the TimeoutException below.
        cancelationToken.ThrowIfCancellationRequested();

        _logger.LogWarning("Failed to download blob: " + ToFormattedParametersString(parameters));

        throw new TimeoutException("Failed to download blob");
    }

    private async Task<(Stream, Response?)> GetBlobDownloadStream(Dictionary<string, string> parameters, string uriEndpointSegment, CancellationToken token, IProgress<long>? progressHandler = null, Stream? stream = null)
    {
        string connectionString = await GetConnectionString(parameters, uriEndpointSegment);
        var client = new BlobClient(new Uri(connectionString));

        if (stream == null)
        {
            stream = new MemoryStream();
        }

        var response = await client.DownloadToAsync(stream, new BlobDownloadToOptions
        {
            ProgressHandler = progressHandler
        }, token);

        // The stream is rewound so a MemoryStream can be read from the start. A caller-supplied
        // stream must therefore support seeking.
        stream.Position = 0;
        return (stream, response);
    }

    private Task<string> GetWriteConnectionString(string attachmentId, string formTraitId, string recordId)
    {
        var parameters = new Dictionary<string, string>
        {
            { "recordTypeTraitId", formTraitId },
            { "recordId", recordId },
            { "attachmentId", attachmentId }
        };

        return GetConnectionString(parameters, "Attachments/write-token");
    }

    private async Task<string> GetConnectionString(Dictionary<string, string> parameters, string uriEndpointSegment)
    {
        var uri = $"/{uriEndpointSegment}?{ToFormattedParametersString(parameters)}";
        var response = await _httpClient.GetAsync(uri);

        SasTokenResult? sasTokenInformation = null;
        // The body is read whatever the status, so it can be put into the exception message on
        // failure.
        var content = await response.Content.ReadAsStringAsync();

        // A 200 with an empty or whitespace body counts as a failure and is not deserialized.
        if (response.StatusCode == HttpStatusCode.OK && !string.IsNullOrWhiteSpace(content))
        {
            sasTokenInformation = JsonConvert.DeserializeObject<SasTokenResult>(content);
        }

        if (sasTokenInformation == null)
        {
            // A 422 gets a shorter message without the request URI. Every other failure includes
            // the URI and the status code.
            if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                throw new BlobAccessException($"Unable to process the request: {content}", response.StatusCode);
            }

            throw new BlobAccessException($"Failed to get access to blob {uri} with status code: {response.StatusCode} response:\n{content}", response.StatusCode);
        }

        return $"{sasTokenInformation.BlobUri}?{sasTokenInformation.SasToken}";
    }

    /// <summary>
    /// Checks the cancellation token and the timeout every second.
    /// There was a need for this check because of the files that are too big that takes too long to download.
    /// </summary>
    /// <param name="token">CancellationToken that the caller holds</param>
    /// <param name="timeoutInSeconds">timeout seconds</param>
    /// <returns>void/nothing</returns>
    private async Task CheckForCancellationAndTimeout(CancellationToken token, int timeoutInSeconds)
    {
        var startTime = DateTime.Now;
        while ((DateTime.Now - startTime).TotalSeconds < timeoutInSeconds && !token.IsCancellationRequested)
        {
            // The delay uses the token, so cancelling throws TaskCanceledException out of this
            // task. Download then sees it as completed and reaches the cancellation check.
            await Task.Delay(1000, token).ConfigureAwait(false);
        }
    }

    private static string ToFormattedParametersString(Dictionary<string, string> parameters) =>
        string.Join("&", parameters.Select(x => x.Key + "=" + HttpUtility.UrlEncode(x.Value)));
}
