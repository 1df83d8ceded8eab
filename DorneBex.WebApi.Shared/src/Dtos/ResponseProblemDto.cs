/*
 * Error payload with problem-details fields and a trace id; a missing Status deserializes as zero.
 */
namespace DorneBex.WebApi.Shared.Models.Dtos;

public class ResponseProblemDto
{
    public string? Type { get; set; }
    public string? Title { get; set; }
    public int Status { get; set; }
    public string? Detail { get; set; }
    public string? TraceId { get; set; }
}
