using DorneBex.Licensing.Model;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.Licensing.Ioc;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.WebApi.Shared.Models.Requests;

namespace DorneBex.Licensing.Subscription.Interfaces;

/// <summary>
/// Represents a license assignment manager. There is one LicenseAssignmentManager for each TargetProduct.
/// Either this class controls the flow for one specific target product, or a super class
/// like the <see cref="IAccountManager"/> can delegate concrete product license operations to concrete implementations of this interface.
/// Depending on the architecture of the application that uses the licensing client. 
/// </summary>
public interface ILicenseAssignmentManager : IDisposable
{
    TargetProduct TargetProduct { get; }
    event EventHandler<SelectedLicenseChangedEventArgs>? SelectedLicenseChanged;
    event EventHandler<AsyncEventArgs>? LicenseAssignmentsUpdated;
    Task RaiseLicenseAssignmentsUpdated();
    event EventHandler<DeviceLimitReachedEventArgs>? DeviceLimitReached;
    event EventHandler<AcquireLicenseEventArgs>? AcquireLicenseCompleted;
    event EventHandler<TokenRefreshFailedEventArgs>? TokenRefreshFailed;
    event EventHandler<TokenRefreshSuccededEventArgs>? TokenRefreshSucceeded;
    LicenseAssignment? SelectedLicense { get; }
    Task<bool> ActiveUserHasAccessTo(LicenseScope scope);
    /// <summary>
    /// onDeviceLimitReached runs with the assignment when activation hits the device limit;
    /// DeviceLimitReached is also an event on this manager.
    /// </summary>
    Task<LicenseToken?> AcquireAndActivateLicense(LicenseAssignment licenseAssignment, Func<LicenseAssignment, Task>? onDeviceLimitReached = null);
    /// <summary>
    /// Same as the overload above but lets the caller decide whether an interactive sign-in may be
    /// shown while acquiring the token.
    /// </summary>
    Task<LicenseToken?> AcquireAndActivateLicense(LicenseAssignment licenseAssignment, Func<LicenseAssignment, Task>? onDeviceLimitReached, bool allowInteractiveSignIn);
    /// <summary>
    /// By default an expired token is still returned, so callers that need a current token must
    /// pass false or check expiry themselves. With forceRefresh the token is fetched from the
    /// licence service even while the cached one is still valid, and a refusal gives null.
    /// </summary>
    Task<LicenseToken?> GetValidLicenseToken(LicenseAssignment licenseAssignment, PollyRetryPolicyOptions? options = null, bool returnTokenEvenIfExpired = true, bool forceRefresh = false);
    /// <summary>
    /// A null deviceId leaves the device to the implementation rather than naming one.
    /// </summary>
    Task DeactivateLicenseAsync(LicenseAssignment licenseAssignment, string? deviceId = null);
    Task<IEnumerable<DeviceDetails>> FetchDevicesAsync(LicenseAssignment licenseAssignment);
    Task<bool> CurrentUserHasValidLicenseSelectedAsync();
    /// <summary>
    /// Marks the currently selected license to be refreshed at the next opportunity
    /// </summary>
    void MarkLicenseTokenAsStale();
    /// <summary>
    /// Builds the request body for creating a license token for the given assignment, without
    /// sending it.
    /// </summary>
    CreateLicenseTokenRequest BuildCreateLicenseTokenRequest(LicenseAssignment licenseAssignment);
    /// <summary>
    /// Gets the local database copy of all valid <see cref="LicenseAssignment" /> that is not trial
    /// </summary>
    Task<IReadOnlyList<LicenseAssignment>> GetLocalValidLicenseAssignments(UserAccount userAccount);
}
