namespace DorneBex.DataSync;

/// <summary>
/// Client for the cloud-side Geodatabase (FileGDB) -> GeoPackage conversion endpoints.
/// </summary>
public interface IGeodatabaseConversionClient
{
    /// <summary>
    /// Registers a new conversion request and returns the conversion id plus SAS upload URL.
    /// </summary>
    Task<GeodatabaseConversionRequestResult> RequestConversion(string fileName);

    /// <summary>
    /// Incrementally uploads the source <c>.gdb.zip</c> to blob storage using the chunked upload API.
    /// </summary>
    Task<bool> UploadSource(GeodatabaseConversionRequestResult conversion, string filePath, CancellationToken cancellationToken, IProgress<long>? uploadProgressHandler = null);

    /// <summary>
    /// Notifies the server that the upload finished so it can queue the Firefly job.
    /// </summary>
    Task<bool> ConfirmUpload(string conversionId, string fileName);
}
