/*
 * Holds the problem-details fields of a server error payload. The handler reads only Detail.
 */
namespace DorneBex.DataSync.CloudSync;

public record ObjectResult(string? Detail, string? Instance, int? StatusCode, string? Title, string? Type);
