/*
 * Error payload holding a numeric status code, its description and a message, all settable after
 * construction.
 */
namespace DorneBex.WebApi.Shared.Models;

public class ResponseErrorDto(int statusCode, string statusDescription, string message)
{
    public int StatusCode { get; set; } = statusCode;
    public string StatusDescription { get; set; } = statusDescription;
    public string Message { get; set; } = message;
}
