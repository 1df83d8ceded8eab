/*
 * Token data for one device's license assignment, with an optional device limit and a trial flag.
 */
namespace DorneBex.WebApi.Shared.Models.Token;

public class JuniperRtkSpecificData : ApplicationSpecificData
{
    public required string DeviceId { get; set; }
    public required string LicenseAssignmentId { get; set; }
    public int? DeviceLimit { get; set; }
    public bool IsTrial { get; set; }
}
