/*
 * Describes a registered device together with its user account, license assignment, license type,
 * subscription, plan and subscription owner. It also says whether the current user owns that
 * subscription. Every property must be set when the object is created.
 */
namespace DorneBex.WebApi.Shared.Models.Dtos;

public class DeviceDto
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public required string Platform { get; set; }
    public required string Type { get; set; }
    public required string UserAccountId { get; set; }
    public required string UserAccountName { get; set; }
    /// <summary>
    /// Required yet nullable, so callers must assign it explicitly even when the value is null.
    /// </summary>
    public required DateTime? RefreshTokenLastUsed { get; set; }
    public required string LicenseAssignmentId { get; set; }
    public required string LicenseTypeName { get; set; }
    public required string SubscriptionId { get; set; }
    public required bool CurrentUserIsSubscriptionOwner { get; set; }

    public required string PlanName { get; set; }
    public required string SubscriptionOwnerDisplayName { get; set; }
    public required string SubscriptionOwnerEmail { get; set; }
}
