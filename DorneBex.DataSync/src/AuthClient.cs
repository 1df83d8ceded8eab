/*
 * Internal identifiers for four client kinds, each with a fixed integer.
 */
namespace DorneBex.DataSync;

internal enum AuthClient
{
    DataSyncClient = 0,
    BlobStorage = 1,
    RestApi = 2,
    GeodatabaseConversion = 3,
}
