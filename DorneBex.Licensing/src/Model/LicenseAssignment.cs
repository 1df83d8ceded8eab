/*
 * Extends the shared license assignment DTO with client-side state (selection, a cached license
 * token) and status values computed from the current UTC time. Status and the expiry flags are
 * marked JsonIgnore, so they are recomputed on every read and never serialized. Status first
 * checks whether the expiration date has passed, and only then considers the trial or perpetual
 * state.
 */
namespace DorneBex.Licensing.Model;

using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using DorneBex.WebApi.Shared.Models.Dtos;
using DorneBex.WebApi.Shared.Models.Enums;

public record LicenseAssignment(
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
	Version? AppMaxVersion) : LicenseAssignmentDetailsDto(
	LicenseAssignmentId,
	TargetProduct,
	UserAccountId,
	UserAccount,
	UserInvite,
	LicenseTypeName,
	RegisteredDevicesQuantity,
	DeviceLimit,
	SubscriptionId,
	PlanName,
	Tier,
	LicenseName,
	ExpirationDate,
	TrialEndsAt,
	State,
	OwnerDisplayName,
	OwnerEmail,
	IsOwner,
	OrganizationName,
	AvailableSubscriptionAddOns,
	AppMaxVersion)
{
	public bool IsSelected { get; init; }

	public LicenseToken? LicenseToken { get; init; }
	
	
	/// <summary>
	/// If AvailableSubscriptionAddOns is null, this returns an empty read-only list rather than
	/// null.
	/// </summary>
	public IReadOnlyList<string> AddOnTypeNames => AvailableSubscriptionAddOns?
		.Select(x => x.AddOnTypeName).ToList().AsReadOnly() ?? new List<string>().AsReadOnly();
	
	
	/// <summary>
	/// If not yet expired, the result is Trial when a trial is running and Valid otherwise. Once
	/// expired, a PerpetualNoSeats subscription reports Perpetual and anything else reports
	/// Expired.
	/// </summary>
	[JsonIgnore]
	public LicenseAssignmentStatus Status
	{
		get
		{
			if (!SubscriptionIsExpired)
			{
				return InTrialPeriod ? LicenseAssignmentStatus.Trial : LicenseAssignmentStatus.Valid;
			}
			return base.State == SubscriptionState.PerpetualNoSeats ? LicenseAssignmentStatus.Perpetual : LicenseAssignmentStatus.Expired;
		}
	}

	[JsonIgnore]
	public bool InTrialPeriod => TrialEndsAt.HasValue && DateTime.UtcNow < TrialEndsAt.Value.ToUniversalTime();

	[JsonIgnore]
	public bool SubscriptionIsExpiring
	{
		get
		{
			// The warning window is 14 days, or 0.9 days while in a trial. For example, an Active
			// subscription expiring in 10 days is expiring, while one expiring in 20 days is not.
			double num = 14.0;
			DateTime expiration = ExpirationDate;
			if (InTrialPeriod)
			{
				num = 0.9;
				expiration = TrialEndsAt.Value;
			}
			double num2 = DaysBetween(DateTime.UtcNow, expiration);
			return num2 <= num && State == SubscriptionState.Active;
		}
	}

	[JsonIgnore]
	public bool SubscriptionIsExpired => DateTime.UtcNow >= ExpirationDate;

	[JsonIgnore]
	public bool IsCanceled => State == SubscriptionState.Canceled;

	[JsonIgnore]
	public bool HasLicenseToken => LicenseToken != null;

	/// <summary>
	/// Returns fractional days, which are negative once the expiration has passed.
	/// </summary>
	private double DaysBetween(DateTime today, DateTime expiration)
	{
		return (expiration - today).TotalDays;
	}
}
