/*
 * Returns the email and name produced by a license assignment; both are required.
 */
namespace DorneBex.WebApi.Shared.Models.Requests;

public class AssignLicenseResponse
{
    public required string Email { get; set; }
    public required string Name { get; set; }
}
