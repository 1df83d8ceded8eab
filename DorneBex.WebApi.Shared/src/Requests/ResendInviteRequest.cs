/*
 * Request to resend a user invite, identified by its ID, along with a license type name.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class ResendInviteRequest
{
    [Required]
    public required string UserInviteId { get; set; }

    [Required]
    public required string LicenseTypeName { get; set; }
}
