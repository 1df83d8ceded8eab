namespace DorneBex.Licensing.Model;

/// <summary>
/// A subscription the user can use, with its owner, organization and expiry.
/// </summary>
public record SubscriptionInformation(
	string SubscriptionId,
	string PlanName,
	string OwnerEmail,
	string OwnerDisplayName,
	string OrganizationName,
	DateTime ExpirationDate);
