/*
 * Names the admin user account to remove and the organization code; both are required.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class RemoveOrganizationAdminRequest
{
    [Required]
    public string AdminUserAccountId { get; set; } = default!;

    [Required]
    public string OrganizationAccountCode { get; set; } = default!;
}
