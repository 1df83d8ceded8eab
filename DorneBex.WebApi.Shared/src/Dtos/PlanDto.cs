/*
 * Holds a plan's name and code, both required at initialization.
 */
namespace DorneBex.WebApi.Shared.Models.Dtos;

public class PlanDto
{
    public required string Name { get; set; }
    public required string Code { get; set; }
}
