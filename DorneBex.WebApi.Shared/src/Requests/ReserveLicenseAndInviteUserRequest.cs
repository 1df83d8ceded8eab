/*
 * Extends AssignLicenseRequest with a user name and a license type name, both required.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class ReserveLicenseAndInviteUserRequest : AssignLicenseRequest
{
    [Required]
    public string UserName { get; set; } = default!;

    [Required]
    public string LicenseTypeName { get; set; } = default!;

    /// <summary>
    /// Optional list; default! leaves it null when no value is supplied.
    /// </summary>
    public List<string>? SubscriptionAddOnIds { get; set; } = default!;
}
