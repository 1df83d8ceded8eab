/*
 * Wraps optional response data together with the HTTP status code returned downstream.
 */
using System.Net;

namespace DorneBex.WebApi.Shared.Models;

public class ResponseDto<T>(T? data, HttpStatusCode downstreamHttpStatusCode)
    where T : class
{
    public T? Data { get; set; } = data;
    public HttpStatusCode DownstreamHttpStatusCode { get; set; } = downstreamHttpStatusCode;
}
