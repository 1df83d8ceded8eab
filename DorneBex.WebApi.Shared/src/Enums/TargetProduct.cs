namespace DorneBex.WebApi.Shared.Models.Enums;

/// <summary>
/// The product a license is for. Unknown is the default and stands for a missing or legacy value.
/// </summary>
public enum TargetProduct
{
    Unknown,
    Alta,
    JuniperRtk
}
