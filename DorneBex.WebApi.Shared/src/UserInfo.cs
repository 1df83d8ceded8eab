/*
 * Describes a user with their organization code, company name and address. All four must be set at
 * construction.
 */
using DorneBex.WebApi.Shared.Models.Dtos;

namespace DorneBex.WebApi.Shared.Models;

public class UserInfo
{
    public required string UserId { get; set; }
    public required string OrganizationAccountCode { get; set; }
    public required string CompanyName { get; set; }
    public required AddressDto Address { get; set; }
}
