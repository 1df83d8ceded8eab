namespace DorneBex.WebApi.Shared.Models.Enums;

/// <summary>
/// How the license quantity of a subscription add-on is determined, as sent by the licensing API.
/// </summary>
public enum LicenseQuantityMode
{
}
