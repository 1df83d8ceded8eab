/*
 * Request to start a trial for a named application. The coupon override and organization code are
 * optional.
 */
using System.ComponentModel.DataAnnotations;

namespace DorneBex.WebApi.Shared.Models.Requests;

public class CreateTrialRequest
{
    [Required]
    public required string Application { get; set; }
    public string? OverrideCouponCode { get; set; }
    public string? OrganizationAccountCode { get; set; }
}
