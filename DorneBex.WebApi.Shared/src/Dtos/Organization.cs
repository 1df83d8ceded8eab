/*
 * Data holders for an organization with its user accounts and subscriptions, and for its primary
 * admin's identity. Required members must be set when the object is created, though CreatedAt may
 * still be null.
 */
namespace DorneBex.WebApi.Shared.Models.Dtos;

public class OrganizationDto
{
    public required string OrganizationId { get; set; }

    public required string OrganizationAccountCode { get; set; }

    public required string OrganizationName { get; set; }

    public required DateTime? CreatedAt { get; set; }

    public required List<UserAccountDto> UserAccounts { get; set; }

    public required List<SubscriptionDto> Subscriptions { get; set; }
}

public class OrganizationPrimaryAdminDto
{
    public required string UserId { get; set; }
    public required string Email { get; set; }
    public string? GivenName { get; set; }
    public string? FamilyName { get; set; }
}
