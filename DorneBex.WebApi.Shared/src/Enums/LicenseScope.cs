namespace DorneBex.WebApi.Shared.Models.Enums;

/// <summary>
/// A scope a license token may grant. Subscription is the default: every licensed user holds it.
/// </summary>
public enum LicenseScope
{
    Subscription,
    Admin,
    Perpetual,
    Desktop,
    Harvest,
    All
}
