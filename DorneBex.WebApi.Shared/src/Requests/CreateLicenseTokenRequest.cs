/*
 * Immutable request to issue a license token for one device under a license assignment.
 */
namespace DorneBex.WebApi.Shared.Models.Requests;

/// <summary>
/// The arguments are positional, and deviceName comes before deviceId, so swapping them still
/// compiles.
/// </summary>
public class CreateLicenseTokenRequest(
    string licenseAssignmentId,
    string deviceName,
    string deviceId,
    string platform,
    string deviceType
)
{
    public string DeviceId { get; } = deviceId;
    public string Platform { get; } = platform;
    public string DeviceName { get; } = deviceName;
    public string DeviceType { get; } = deviceType;
    public string LicenseAssignmentId { get; } = licenseAssignmentId;
}
