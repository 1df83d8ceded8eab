/*
 * Collects the relative API paths used by the licensing client, as constants for fixed routes and
 * builder methods for routes that take ids or product names.
 */
namespace DorneBex.Licensing.Services;

using System;
using System.Linq;
using DorneBex.WebApi.Shared.Models.Enums;

public static class LicensingAPIEndpoints
{
	public const string CreateLicense = "/api/licensing/create-license";
	public const string RefreshLicense = "/api/licensing/refresh-license-limited";
	public const string ActivateTrial = "/api/Recurly/CreateRecurlySubscriptionWithTrial";
	public const string DeactivateLicense = "/api/licensing/deactivate-license";
	public const string Subscriptions = "/api/subscriptions";
	public const string UsersController = "/api/Users";
	public const string Liveness = "/liveness";
	public const string Jwks = "/.well-known/jwks.json";
		
	public static string GetLicenseAssignmentsForTargetProduct(params TargetProduct[] targetProducts)
	{
		// At least one product is required, because an empty array would produce a query with no
		// value.
		if (targetProducts.Length < 1)
		{
			throw new ArgumentException("At least one TargetProduct is required to get license assignments");
		}
			
		// Each enum name is lowercased and repeated as its own parameter. For products A and B,
		// the result is "?targetProduct=a&targetProduct=b".
		var productParameter = string.Join("&targetProduct=", targetProducts.Select(x => x.ToString().ToLower()));
		return $"/api/licensing/license-assignments?targetProduct={productParameter}";
	}
		
	public static string GetDevicesInLicense(string licenseAssignmentId) => $"/api/licensing/devices?licenseAssignmentId={licenseAssignmentId}";
	
	public static string GetSubscriptionUsers(string subscriptionId) => $"/api/LicenseAssignments/GetAssignedUsersInfo/{subscriptionId}";
	
	/// <summary>
	/// This route lowercases the product name, but ValidateTrialEligibility passes it unchanged as
	/// a path segment.
	/// </summary>
	public static string GetUnlicensedToken(string targetProduct) => $"/api/licensing/unlicensed?targetProduct={targetProduct.ToLower()}";
	
	public static string ValidateTrialEligibility(string targetProduct) => $"/api/Recurly/ValidateTrialEligibility/{targetProduct}";
}
