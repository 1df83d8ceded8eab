/*
 * Carries one license assignment together with its subscription, plan, owner, organization and
 * available add-ons, as a record extending the basic license assignment record.
 */
using System.Text.Json.Serialization;
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.WebApi.Shared.Models.Dtos;

/// <summary>
/// The first eight parameters go straight to the base constructor; the base already declares
/// properties with those names, so they are inherited, including TargetProduct's string enum
/// conversion.
/// </summary>
public record LicenseAssignmentDetailsDto(
    string LicenseAssignmentId,
    TargetProduct TargetProduct,
    string UserAccountId,
    UserAccountDto UserAccount,
    UserInviteDto UserInvite,
    string LicenseTypeName,
    int RegisteredDevicesQuantity,
    int DeviceLimit,
    string SubscriptionId,
    string PlanName,
    string Tier,
    string LicenseName,
    DateTime ExpirationDate,
    DateTime? TrialEndsAt,
    SubscriptionState State,
    string OwnerDisplayName,
    string OwnerEmail,
    bool IsOwner,
    string OrganizationName,
    IReadOnlyList<AvailableSubscriptionAddOnDto> AvailableSubscriptionAddOns,
    Version? AppMaxVersion) : LicenseAssignmentDto(
    LicenseAssignmentId,
    TargetProduct,
    UserAccountId,
    UserAccount,
    UserInvite,
    LicenseTypeName,
    RegisteredDevicesQuantity,
    DeviceLimit);
