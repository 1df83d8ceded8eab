/*
 * Names an admin's user account and an organization code, both required, for promotion to primary
 * admin.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class PromoteAdminToPrimaryAdminRequest
{
    [Required]
    public string AdminUserAccountId { get; set; } = default!;

    [Required]
    public string OrganizationAccountCode { get; set; } = default!;
}
