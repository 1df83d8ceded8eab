using DorneBex.Licensing.Model;

namespace DorneBex.Licensing.Subscription.EventArgs;

/// <summary>
/// Arguments for the <see cref="ILicenseAssignmentManager.DeviceLimitReached"/> event 
/// </summary>
public class DeviceLimitReachedEventArgs : AsyncEventArgs
{
    /// <summary>
    /// The license assignment that was not selected
    /// </summary>
    private LicenseAssignment _licenseAssignment;

    /// <summary>
    /// Creates a new instance of <see cref="DeviceLimitReachedEventArgs"/>
    /// </summary>
    public DeviceLimitReachedEventArgs(LicenseAssignment licenseAssignment)
    {
        // Holds the assignment that could not be selected because the device limit was reached. It
        // is exposed read-only to handlers.
        _licenseAssignment = licenseAssignment;
    }

    /// <summary>
    /// The license assignment that was not selected
    /// </summary>
    public LicenseAssignment LicenseAssignment { get => _licenseAssignment; }
}
