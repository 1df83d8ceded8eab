/*
 * Reports whether the reservation and invite succeeded, with a message.
 */
namespace DorneBex.WebApi.Shared.Models.Requests;

public class ReserveLicenseAndInviteUserResponse
{
    public required bool Success { get; set; }
    public required string Message { get; set; }
}
