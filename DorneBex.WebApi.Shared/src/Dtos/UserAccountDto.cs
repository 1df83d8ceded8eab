namespace DorneBex.WebApi.Shared.Models.Dtos;

/// <summary>
/// A user account holding a license assignment.
/// </summary>
public class UserAccountDto
{
    public string? Email { get; set; }
    public string? Name { get; set; }
}
