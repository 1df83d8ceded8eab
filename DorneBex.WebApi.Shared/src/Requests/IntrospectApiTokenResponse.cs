/*
 * Result of introspecting an API token. Active is always set. Reason and the other fields are
 * nullable and describe the token's key, label, subscription, organization, primary admin, scopes
 * and entitlements.
 */
using DorneBex.WebApi.Shared.Models.Dtos;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class IntrospectApiTokenResponse
{
    public required bool Active { get; set; }
    public string? Reason { get; set; }
    public string? KeyId { get; set; }
    public string? Label { get; set; }
    public string? SubscriptionAddOnId { get; set; }
    public string? SubscriptionId { get; set; }
    public string? OrganizationId { get; set; }
    public OrganizationPrimaryAdminDto? OrganizationPrimaryAdmin { get; set; }
    public string[]? Scopes { get; set; }
    public string[]? Entitlements { get; set; }
}
