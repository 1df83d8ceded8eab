namespace DorneBex.DataSync;

/// <summary>
/// Domain model for the result of the blob file service.
/// </summary>
/// <param name="BlobUri">URI for the blob</param>
/// <param name="SasToken">SAS token for given URI that will be used</param>
public record SasTokenResult(string BlobUri, string SasToken);
