/*
 * Identifies a license to deactivate by device ID, license assignment ID, or both. Values are
 * fixed at construction.
 */
namespace DorneBex.WebApi.Shared.Models.Requests;

public class DeactivateLicenseRequest
{
    public string? LicenseAssignmentId { get; }
    public string? DeviceId { get; }

    public DeactivateLicenseRequest(string? deviceId = null, string? licenseAssignmentId = null)
    {
        // Calling the constructor with no arguments reaches this branch, so new
        // DeactivateLicenseRequest() throws InvalidOperationException.
        if (deviceId == null && licenseAssignmentId == null)
        {
            throw new InvalidOperationException("At least one argument has to be not-null");
        }

        DeviceId = deviceId;
        LicenseAssignmentId = licenseAssignmentId;
    }
}
