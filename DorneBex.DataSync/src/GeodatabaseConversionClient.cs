/*
 * Runs a geodatabase conversion in three steps. It posts a request naming the file and reads back
 * a conversion id, blob URI and SAS token, uploads the local file straight to that blob, then
 * posts a confirmation for the conversion id. Service calls share one HttpClient built on the
 * given authorization handler, while the blob upload uses its own client. A failed request throws,
 * but a failed upload or confirmation is logged and returns false.
 */
using System.Web;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace DorneBex.DataSync;

/// <inheritdoc />
public class GeodatabaseConversionClient : IGeodatabaseConversionClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;

    /// <inheritdoc cref="GeodatabaseConversionClient" />
    public GeodatabaseConversionClient(Uri serviceUri, HttpMessageHandler authorizationHandler, ILogger logger)
    {
        _logger = logger;
        _httpClient = new HttpClient(authorizationHandler);
        // Relative request paths such as "GeodatabaseConversions/request" are resolved against
        // this base address.
        _httpClient.BaseAddress = serviceUri;
    }

    public async Task<GeodatabaseConversionRequestResult> RequestConversion(string fileName)
    {        
        // The file name is URL-encoded, so a name like "a b.gpkg" is sent as "a+b.gpkg" and cannot
        // break the query string.
        var requestUri = "GeodatabaseConversions/request" + "?" +
            $"fileName={HttpUtility.UrlEncode(fileName)}";

        var response = await _httpClient.PostAsync(requestUri, null);

        // The body is read before the status check so an error can include the server's reply.
        var responseMessage = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                message: $"Failed to request a geodatabase conversion with status code: {response.StatusCode} response:\n{responseMessage}");
        }

        var result = JsonConvert.DeserializeObject<GeodatabaseConversionRequestResult>(responseMessage);
        // A body of JSON "null" deserializes to null and is treated as an unexpected response.
        if (result == null)
        {
            throw new HttpRequestException(
                "The geodatabase conversion request returned an unexpected response: " + responseMessage);
        }

        return result;
    }

    public async Task<bool> UploadSource(
        GeodatabaseConversionRequestResult conversion, 
        string filePath,
        CancellationToken cancellationToken,
        IProgress<long>? uploadProgressHandler = null)
    {
        // Adding the SAS token as the query string lets the blob client write without any other
        // credentials.
        var blobClient = new BlobClient(new Uri(conversion.BlobUri + "?" + conversion.SasToken));
        try
        {
            var uploadResponse = await blobClient.UploadAsync(filePath, new BlobUploadOptions()
            {
                ProgressHandler = uploadProgressHandler,
                TransferOptions = new Azure.Storage.StorageTransferOptions()
                {
                    MaximumConcurrency = 2,
                    MaximumTransferSize = 4 * 1024 * 1024, // bytes
                },
            }, cancellationToken);

            var raw = uploadResponse.GetRawResponse();
            if (raw.IsError)
            {
                _logger.LogWarning($"Failed to upload the GeoPackage for conversion: {raw.Status} - {raw.ReasonPhrase}");
                return false;
            }

            _logger.LogInformation("Uploaded GeoPackage for conversion " + conversion.ConversionId);

            return true;
        }
        catch (RequestFailedException e)
        {
            _logger.LogError(e, "GeoPackage conversion upload failed");
            return false;
        }
    }

    public async Task<bool> ConfirmUpload(string conversionId, string fileName)
    {
        // The file name is encoded here the same way as in the conversion request.
        var uploadedUri = BackendEndpoints.GeodatabaseConversions.Uploaded(conversionId) + "?"
                          + $"fileName={HttpUtility.UrlEncode(fileName)}";

        var response = await _httpClient.PostAsync(uploadedUri, null);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError($"Failed to confirm the conversion upload with status code: {response.StatusCode}");
            return false;
        }

        return true;
    }
}
