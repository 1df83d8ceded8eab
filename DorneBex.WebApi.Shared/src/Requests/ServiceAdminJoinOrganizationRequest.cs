/*
 * Gives the organization account code that a service admin joins.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class ServiceAdminJoinOrganizationRequest
{
    [Required]
    public string OrganizationAccountCode { get; set; } = default!;
}
