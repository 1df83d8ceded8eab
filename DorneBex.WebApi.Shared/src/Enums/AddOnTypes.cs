namespace DorneBex.WebApi.Shared.Models.Enums;

/// <summary>
/// The type of a license type within a license task, as sent by the licensing API.
/// </summary>
public enum AddOnTypes
{
}
