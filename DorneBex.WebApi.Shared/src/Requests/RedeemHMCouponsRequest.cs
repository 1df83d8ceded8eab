/*
 * Request to redeem license and plugin coupon codes for an organization, optionally into an
 * existing subscription. Both code lists start empty rather than null.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class RedeemHMCouponsRequest
{
    [Required]
    public required string OrganizationAccountCode { get; set; }
    public string? ExistingSubscriptionId { get; set; }
    public List<string> LicenseCouponCodes { get; set; } = [];
    public List<string> PluginCouponCodes { get; set; } = [];
}
