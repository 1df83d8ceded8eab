/*
 * Asks to change a license assignment's device limit in the direction given by ChangeDirection.
 */
namespace DorneBex.WebApi.Shared.Models.Requests;

public class ChangeDeviceLimitRequest
{
    public required string SubscriptionAddOnId { get; set; }
    public required string LicenseAssignmentId { get; set; }
    public required DeviceLimitChangeDirection ChangeDirection { get; set; }
}
