/*
 * Request to create a subscription from a coupon code for an organization, with an address.
 * Address must be set, but it has no Required validation attribute.
 */
using System.ComponentModel.DataAnnotations;
using DorneBex.WebApi.Shared.Models.Dtos;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class CreateSubscriptionFromCouponCodeRequest
{
    [Required]
    public required string CouponCode { get; set; }
    public required AddressDto Address { get; set; }

    [Required]
    public required string OrganizationAccountCode { get; set; }
}
