/*
 * Result of a coupon code lookup. The string fields default to empty rather than null, and only
 * InvalidReason is nullable.
 */
namespace DorneBex.WebApi.Shared.Models.Dtos;

public class CouponLookupDto
{
    public string Name { get; set; } = string.Empty;
    public string FullCode { get; set; } = string.Empty;
    public bool IsLicense { get; set; }
    public bool IsPlugin { get; set; }
    public bool CouponValid { get; set; }
    public string? InvalidReason { get; set; }
}
