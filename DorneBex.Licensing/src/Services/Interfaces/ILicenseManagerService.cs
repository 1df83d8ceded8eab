using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.Licensing.Ioc;
using DorneBex.Licensing.Model;
using DorneBex.WebApi.Shared.Models.Dtos;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.WebApi.Shared.Models.Requests;

namespace DorneBex.Licensing.Services.Interfaces;

public interface ILicenseManagerService
{
    /// <summary>
    /// Start new subscription with trial to specific device
    /// </summary>
    /// <param name="azureAdToken">Authentication token</param>
    /// <param name="targetProduct">Target product (defaults to primary product if not specified)</param>
    Task ActivateTrialSubscriptionAsync(AzureAdToken azureAdToken, TargetProduct? targetProduct = default);

    /// <summary>
    /// For the specified authentication token and target device passed in to the http header, an unlicensed token is returned.
    /// </summary>
    /// <param name="token">The authentication token</param>
    /// <param name="targetProduct">Target product</param>
    /// <returns>Jwt license server unlicensed token</returns>
    Task<string> GetUnlicensedToken(AzureAdToken token, TargetProduct targetProduct);

    /// <summary>
    /// Fetch a list of devices which are licensed to the user account
    /// </summary>
    Task<IEnumerable<DeviceDetails>> FetchDevicesAsync(AzureAdToken azureAdToken, LicenseAssignment licenseAssignment);

    /// <summary>
    /// Fetch the license assignments for a user account, with the optional ability to filter by target product
    /// </summary>
    Task<IReadOnlyList<LicenseAssignment>> FetchLicenseAssignmentsAsync(AzureAdToken azureAdToken, TargetProduct[] targetProducts);

    /// <summary>
    /// For the specified authentication token, list of associated users and subscriptions is returned.
    /// </summary>
    /// <returns>A list of subscription activations</returns>
    Task<IReadOnlyList<SubscriptionInformation>> FetchSubscriptionsByUserAccountAsync(AzureAdToken token);

    /// <summary>
    /// For the specified authentication token, a list of devices to deactivate is passed in the request
    /// </summary>
    Task DeactivateUserLicenseTokensAsync(AzureAdToken azureAdToken, DeactivateLicenseRequest request);

    /// <summary>
    /// For the specified authentication token and active user account with device
    /// </summary>
    Task MarkActiveUserAccountDeleted(AzureAdToken azureAdToken);

    /// <summary>
    /// Attempts to see if this software is online. Forces a check and each time this is called a RequestRefreshToken() request are made.
    /// If the user has a license key the real token may be provided.
    /// </summary>
    Task<bool> IsOnline();

    /// <summary>
    /// Returns true if we were able to connect to the license manager server to confirm that the user has
    /// authenticated within the last 24 hours, otherwise false.
    /// </summary>
    bool WasRecentlyOnline { get; }

    /// <summary>
    /// The public keys are used to check the signatures of license tokens on the client.
    /// </summary>
    Task<PublicKeys> FetchLicenseTokenPublicKeys();

    /// <summary>
    /// For the specified authentication token and request, a license token is acquired.
    /// </summary>
    /// <param name="azureAdToken">The authentication token.</param>
    /// <param name="request">The request for the license token.</param>
    /// <param name="licenseAssignment">The license assignment associated with the token.</param>
    /// <returns>The acquired <see cref="LicenseToken"/> object.</returns>
    Task<LicenseToken> AcquireLicenseTokenAsync(AzureAdToken azureAdToken, CreateLicenseTokenRequest request, LicenseAssignment licenseAssignment);

    /// <summary>
    /// Refreshes a license token for a given user account.
    /// </summary>
    /// <param name="userAccount">The user account.</param>
    /// <param name="licenseToken">The license token to refresh.</param>
    /// <param name="options">Optional retry policy options.</param>
    /// <param name="deviceName">The device name for identification.</param>
    /// <returns>A task representing the asynchronous operation, containing the refreshed <see cref="LicenseToken"/>.</returns>
    Task<LicenseToken> RefreshLicenseTokenAsync(UserAccount userAccount, LicenseToken licenseToken, PollyRetryPolicyOptions options, string deviceName = null);

    /// <summary>
    /// Validates trial eligibility for a user for a specific product.
    /// </summary>
    Task<CouponLookupDto> ValidateTrialEligibilityAsync(AzureAdToken azureAdToken, TargetProduct targetProduct);
}
