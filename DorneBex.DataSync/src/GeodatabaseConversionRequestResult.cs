namespace DorneBex.DataSync;

/// <summary>
///     Result of a geodatabase conversion initialize operation
/// </summary>
/// <param name="ConversionId">The identifier of the initialized conversion</param>
/// <param name="BlobUri">The URI to the request's file storage</param>
/// <param name="SasToken">The read/write SAS token for uploading the source files</param>
public record GeodatabaseConversionRequestResult(string ConversionId, string BlobUri, string SasToken);
