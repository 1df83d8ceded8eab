/*
 * Five license assignment states; Valid is the default zero value.
 */
namespace DorneBex.Licensing.Model;

public enum LicenseAssignmentStatus
{
    Valid, Revoked, Expired, Perpetual, Trial
}
