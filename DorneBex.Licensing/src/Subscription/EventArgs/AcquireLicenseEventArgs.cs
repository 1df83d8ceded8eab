using DorneBex.Licensing.Model;
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Subscription.EventArgs;

/// <summary>
/// The event args for the license custody acquired event
/// </summary>
/// <remarks>
/// Initializes an instance of the <see cref="AcquireLicenseEventArgs"/> class
/// </remarks>
/// <param name="licenseAssignment">the license acquired</param>
/// <param name="succeeded">whether the acquisition process (InLicenseCustody) succeded</param>
public class AcquireLicenseEventArgs(LicenseAssignment licenseAssignment, bool succeeded) : AsyncEventArgs
{
    /// <summary>
    /// the license assignment
    /// </summary>
    private LicenseAssignment _licenseAssignment = licenseAssignment;

    /// <summary>
    /// whether the operation succeeded
    /// </summary>
    private bool _succeeded = succeeded;

    /// <summary>
    /// Gets the associated target product for this event
    /// </summary>
    public TargetProduct TargetProduct { get => _licenseAssignment.TargetProduct; }

    /// <summary>
    /// Gets the license assignment
    /// </summary>
    public LicenseAssignment LicenseAssignment { get => _licenseAssignment; }

    /// <summary>
    /// Gets a value that indicates whether the operation succeeded
    /// </summary>
    public bool Succeeded { get => _succeeded; }
}
