/*
 * Reports whether an API token can be created, with an optional reason.
 */
namespace DorneBex.WebApi.Shared.Models.Dtos;

public class ApiTokenAvailabilityDto
{
    public required bool CanCreate { get; set; }
    public string? Reason { get; set; }
}
