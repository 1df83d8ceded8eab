/*
 * Request to add an organization admin by email. Validation rejects a missing or malformed email
 * and a missing organization code.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class AddOrganizationAdminRequest
{
    [Required]
    [EmailAddress]
    public string NewAdminEmail { get; set; } = default!;

    [Required]
    public string OrganizationAccountCode { get; set; } = default!;

    public bool AssignAsPrimaryAdmin { get; set; }
}
