namespace DorneBex.WebApi.Shared.Models.Dtos;

/// <summary>
/// An invitation sent for a license assignment that the user has not accepted yet.
/// </summary>
public class UserInviteDto
{
    public string? Email { get; set; }
    public string? Name { get; set; }
}
