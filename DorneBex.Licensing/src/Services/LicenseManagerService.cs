/*
 * A client for a remote licensing HTTP API. Most calls go through the private SendAsync helper,
 * which attaches the Azure AD access token as a bearer header, serializes an optional body as
 * JSON, throws on a failed status, and deserializes the reply. An empty reply body comes back as
 * null, which the public methods turn into an empty collection, a null result or an exception. The
 * liveness probe, key fetch, token acquisition and token refresh call _api.Client directly so they
 * can inspect status codes themselves. IsOnline records the time of its last success or failure,
 * which WasRecentlyOnline and WasRecentlyOffline compare against fixed windows.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DorneBex.Licensing.Exceptions;
using DorneBex.Licensing.Ioc;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Utils;
using DorneBex.WebApi.Shared.Models.Dtos;
using DorneBex.WebApi.Shared.Models.Enums;
using DorneBex.WebApi.Shared.Models.Requests;
using Microsoft.Extensions.Logging;

namespace DorneBex.Licensing.Services;

public class LicenseManagerService : ILicenseManagerService, IDisposable
{
    private ILicenseManagerServiceApi _api;
    private ILicensingSettings _settings;
    private readonly ILogger<ILicenseManagerService> _logger;
    /// <summary>
    /// Set only by IsOnline when the liveness call succeeds. While it is null, WasRecentlyOnline is
    /// false, because a lifted comparison against null yields false.
    /// </summary>
    private DateTimeOffset? _lastOnline;
    /// <summary>
    /// Set only by IsOnline, both when the liveness call returns a non-success status and when it
    /// throws.
    /// </summary>
    private DateTimeOffset? _lastOffline;

    public LicenseManagerService(ILicenseManagerServiceApi api, ILicensingSettings settings, ILogger<ILicenseManagerService> logger)
    {
        _api = api;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// When trial activation is disabled in settings, the method logs a warning and returns
    /// normally without sending anything. A caller cannot tell this apart from a successful
    /// activation.
    /// </summary>
    public async Task ActivateTrialSubscriptionAsync(AzureAdToken azureAdToken, TargetProduct? targetProduct = null)
    {
        // bail early if disallowed
        if (!_settings.AllowTrialActivation)
        {
            _logger.LogWarning("trial activation has been disabled for this application");
            return;
        }

        // log the request
        _logger.LogInformation("Sending trial activation request for {0}", targetProduct);

        // create request
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/Recurly/CreateRecurlySubscriptionWithTrial");

        try
        {
            // The response type is object and the result is discarded. Only success or failure
            // matters here.
            await SendAsync<object, object>(azureAdToken, request, requestObject: new { FieldName = targetProduct.ToString() }, errorMessage: "Failed to activate trial subscription");
        }
        catch (HttpRequestException ex) when(ex.GetStatusCode() == HttpStatusCode.Forbidden)
        {
            // SendAsync has already logged the 403 as an error before this filter converts it. Any
            // other failure status or exception propagates unchanged.
            throw new InvalidSubscriptionException("Trial activation failed. Trial may have been activated previously", ex);
        }
    }

    /// <summary>
    /// An empty response body makes SendAsync return null. The null-coalescing throw turns that
    /// into an InvalidOperationException rather than returning null.
    /// </summary>
    public async Task<string> GetUnlicensedToken(AzureAdToken token, TargetProduct targetProduct)
    {
        // log the request
        _logger.LogDebug("Requesting unlicensed token from license API");

        // create request
        var request = new HttpRequestMessage(HttpMethod.Get, LicensingAPIEndpoints.GetUnlicensedToken(targetProduct.ToString()));

        // fetch token
        return await SendAsync<object, string>(token, request: request, errorMessage: "Failed to fetch unlicensed token") ?? throw new InvalidOperationException("Failed to fetch unlicensed token");
    }

    /// <summary>
    /// The caller receives null when the API answers with an empty body.
    /// </summary>
    public async Task<CouponLookupDto?> ValidateTrialEligibilityAsync(AzureAdToken azureAdToken, TargetProduct targetProduct)
    {
        _logger.LogDebug("Validating trial eligibility for {0}", targetProduct);

        var request = new HttpRequestMessage(HttpMethod.Get, LicensingAPIEndpoints.ValidateTrialEligibility(targetProduct.ToString()));

        // JSON that does not match CouponLookupDto surfaces as an InvalidOperationException
        // wrapping the JsonException, not as a null result.
        var result = await SendAsync<object, CouponLookupDto>(azureAdToken, request: request, errorMessage: "Failed to validate trial eligibility");

        return result;
    }

    public async Task<IEnumerable<DeviceDetails>> FetchDevicesAsync(AzureAdToken azureAdToken, LicenseAssignment licenseAssignment)
    {
        // log the request
        _logger.LogDebug("Fetching devices for license assignment {0}", licenseAssignment.LicenseAssignmentId);

        // create request
        var request = new HttpRequestMessage(HttpMethod.Get, LicensingAPIEndpoints.GetDevicesInLicense(licenseAssignment.LicenseAssignmentId));

        // send request
        var response = await SendAsync<string, IEnumerable<DeviceDetails>>(azureAdToken, request, errorMessage: "Failed to fetch device details");

        // An empty body becomes an empty array, so callers never receive null from this method.
        return response ?? Array.Empty<DeviceDetails>();
    }

    /// <summary>
    /// The product list is turned into the endpoint path by LicensingAPIEndpoints, and the same
    /// list is joined only for logging.
    /// </summary>
    public async Task<IReadOnlyList<LicenseAssignment>> FetchLicenseAssignmentsAsync(AzureAdToken azureAdToken, params TargetProduct[] targetProducts)
    {
        // log the request
        _logger.LogDebug("Fetching license assignments for {0}", string.Join(", ", targetProducts));

        // Create the request
        var request = new HttpRequestMessage(HttpMethod.Get, LicensingAPIEndpoints.GetLicenseAssignmentsForTargetProduct(targetProducts));

        // send request
        var response = await SendAsync<object?, IReadOnlyList<LicenseAssignment>>(azureAdToken, request,null, errorMessage: "Failed to fetch license assignments");

        // As with devices, an empty reply gives an empty list instead of null.
        return response ?? Array.Empty<LicenseAssignment>();
    }

    public async Task<IReadOnlyList<SubscriptionInformation>> FetchSubscriptionsByUserAccountAsync(AzureAdToken token)
    {
        // log the request
        _logger.LogDebug("Fetching subscriptions for user");

        // Create the request
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/subscriptions");

        // send request
        var response = await SendAsync<object?, IReadOnlyList<SubscriptionInformation>>(azureAdToken: token, request: request, errorMessage: "Failed to fetch subscriptions for active user");

        // An empty reply gives an empty list, so callers never receive null from this method.
        return response ?? Array.Empty<SubscriptionInformation>();
    }

    public async Task DeactivateUserLicenseTokensAsync(AzureAdToken azureAdToken, DeactivateLicenseRequest request)
    {
        // log the request
        _logger.LogDebug("Deactivating license token");

        // Create the request
        var httpRequest = new HttpRequestMessage(HttpMethod.Delete, "/api/licensing/deactivate-license");

        // The DeactivateLicenseRequest is serialized into the DELETE body. Any response content is
        // read and then ignored.
        await SendAsync<DeactivateLicenseRequest, object?>(azureAdToken: azureAdToken, request: httpRequest, requestObject: request, errorMessage: "Failed to deactivate license token(s)");
    }

    /// <summary>
    /// A DELETE with no body, because requestObject is null. The user is identified only by the
    /// bearer token.
    /// </summary>
    public async Task MarkActiveUserAccountDeleted(AzureAdToken azureAdToken)
    {
        // log the request
        _logger.LogDebug("Marking active user account as deleted");

        // Create the request
        var request = new HttpRequestMessage(HttpMethod.Delete, "/api/Users");

        // send request
        await SendAsync<object?, object?>(azureAdToken: azureAdToken, request: request, requestObject: null, errorMessage: "Failed to mark active user account as deleted");
    }

    /// <summary>
    /// Indicates whether the service has been online recently, based on it successfully communicating with the licensing API.
    /// </summary>
    public bool WasRecentlyOnline => _lastOnline?.AddSeconds(60) > DateTimeOffset.UtcNow;

    /// <summary>
    /// Indicates whether the service has been offline recently, based on it failing to communicate with the licensing API.
    /// </summary>
    public bool WasRecentlyOffline => _lastOffline?.AddSeconds(10) > DateTimeOffset.UtcNow;

    /// <summary>
    /// The liveness probe sends no bearer token. It never throws: any exception is swallowed and
    /// reported as offline.
    /// </summary>
    public async Task<bool> IsOnline()
    {
        // log the request
        _logger.LogDebug("Checking online status with licensing API");

        // create request
        var request = new HttpRequestMessage(HttpMethod.Get, LicensingAPIEndpoints.Liveness);

        try
        {
            var response = await _api.Client.SendAsync(request).ConfigureAwait(false);

            // Only 2xx codes count as online. For example, a 503 reply is recorded in _lastOffline
            // and returns false.
            var isOnline = response.IsSuccessStatusCode;

            // determine online or offline based on response
            if (isOnline)
            {
                _lastOnline = DateTimeOffset.UtcNow;
            }
            else
            {
                _lastOffline = DateTimeOffset.UtcNow;
            }

            // return the result
            return isOnline;
        }
        catch (Exception)
        {
            // If an exception occurred, assume were offline
            _lastOffline = DateTimeOffset.UtcNow;

            // return the result
            return false;
        }
    }

    /// <summary>
    /// Fetches the signing keys anonymously from the JWKS path. Failures are logged as warnings and
    /// rethrown, not converted.
    /// </summary>
    public async Task<PublicKeys> FetchLicenseTokenPublicKeys()
    {
        // log the request
        _logger.LogDebug("Fetching public key from licensing API");

        // create request
        var request = new HttpRequestMessage(HttpMethod.Get, "/.well-known/jwks.json");

        // A non-success status, an unreadable body and a null deserialization result all end up in
        // the catch below.
        try
        {
            // retrieve response
            var response = await _api.Client.SendAsync(request).ConfigureAwait(false);

            // check status code
            response.EnsureSuccessStatusCode();

            // log response content
            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // deserialize response
            var publicKeys = responseContent is not null ? responseContent.Deserialize<PublicKeys>() : null;

            // throw if key not found
            return publicKeys ?? throw new FormatException("Failed to retrieve or deserialize public key from: " + responseContent);
        }
        catch (Exception ex)
        {
            // log exception
            _logger.LogWarning(ex, "Failed to fetch licensing API public key");
            // A bare throw keeps the original exception type and stack, including the
            // FormatException raised above.
            throw;
        }
    }

    /// <summary>
    /// The request is built by hand instead of through SendAsync, so the 409 status and body can be
    /// checked before EnsureSuccessStatusCode throws. An expired assignment is only logged; the
    /// request is still sent.
    /// </summary>
    public async Task<LicenseToken> AcquireLicenseTokenAsync(AzureAdToken azureAdToken, CreateLicenseTokenRequest request, LicenseAssignment licenseAssignment)
    {
        // alert when using an expired assignment
        if (licenseAssignment.SubscriptionIsExpired)
        {
            _logger.LogWarning("Attempting to acquire license token using an assignment with an expired subscription");
        }

        // create the request
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, "/api/licensing/create-license");
        // The body is the serialized CreateLicenseTokenRequest. The licenseAssignment parameter is
        // used only for the warning and for the device-limit exception.
        httpRequest.Content = new StringContent(request.Serialize(), Encoding.UTF8, "application/json");
        // Same bearer scheme that SendAsync applies for the other authenticated calls.
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", azureAdToken.AccessToken);

        // declare http response message outside exception for logging purposes
        HttpResponseMessage? httpResponseMessage = null;

        // httpResponseMessage stays null if SendAsync itself throws. The catch then skips the
        // Conflict mapping and rethrows.
        try
        {
            // log the request
            _logger.LogDebug("Requesting token from license API");

            // fetch from Licensing API
            httpResponseMessage = await _api.Client.SendAsync(httpRequest).ConfigureAwait(false);

            // read response
            var responseContent = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

            // handle expired subscription
            if (httpResponseMessage.StatusCode is HttpStatusCode.Conflict && responseContent.Contains("expired"))
            {
                // The match is a case-sensitive substring test on the raw body.
                _logger.LogWarning("{endpoint} returned Conflict: {content}", httpRequest.RequestUri, responseContent);

                // This exception is caught by the catch below, and the `is not
                // InvalidSubscriptionException` test lets it pass through unchanged.
                throw new InvalidSubscriptionException("Failed to acquire license. Your subscription may be expired");
            }

            // check for error and throw exception
            httpResponseMessage.EnsureSuccessStatusCode();

            // deserialize the response content
            var token = responseContent.Deserialize<LicenseToken>();

            // throw if invalid response
            if (token is null) throw new FormatException($"Failed to deserialize response: {responseContent}");

            // return token with UTC time stamp
            return token with { LocalUtcTime = DateTimeOffset.Now.ToUnixTimeSeconds() };
        }
        catch (Exception ex)
        {
            // log error
            _logger.LogWarning(ex, "Failed to acquire license token for {0}", request.LicenseAssignmentId);

            // throw a more specific exception if the license assignment reached its limit
            if (httpResponseMessage?.StatusCode == HttpStatusCode.Conflict && ex is not InvalidSubscriptionException)
            {
                // Example: a 409 reply whose body lacks "expired" reaches EnsureSuccessStatusCode,
                // which throws HttpRequestException. The catch sees the Conflict status and
                // replaces that exception with DeviceLimitReachedException wrapping it.
                throw new DeviceLimitReachedException("Could not complete request because device limit was reached", licenseAssignment, ex);
            }

            // rethrow
            throw;
        }
    }

    /// <summary>
    /// No bearer header is sent; the caller is identified by UserAccountId and the refresh token in
    /// the body. Retries come from a policy built from settings and the supplied options.
    /// </summary>
    public async Task<LicenseToken> RefreshLicenseTokenAsync(UserAccount userAccount, LicenseToken licenseToken, PollyRetryPolicyOptions options, string? deviceName = null)
    {
        // build a request
        async Task<HttpResponseMessage> SendRequest()
        {
            // create request
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/licensing/refresh-license-limited");
            // The request is created inside the local function so each policy attempt gets a fresh
            // HttpRequestMessage. HttpClient refuses to send the same message instance twice.
            var refreshTokenRequest = new RefreshLicenseTokenRequest(userAccount.UserAccountId, licenseToken.RefreshToken, deviceName);
            request.Content = new StringContent(refreshTokenRequest.Serialize(), Encoding.UTF8, "application/json");

            _logger.LogTrace("Refreshing license token for user {0}", userAccount.UserAccountId);

            // send
            var response = await _api.Client.SendAsync(request).ConfigureAwait(false);

            // check for expected status codes and throw exception with code embedded
            switch (response.StatusCode)
            {
                // These five statuses return normally from SendRequest, so they reach the status
                // mapping after the policy instead of surfacing as exceptions.
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.NotFound:
                case HttpStatusCode.Conflict:
                    // do nothing and defer exception handling to calling method
                    break;
                default:
                    // Any other non-success status goes through this extension, which can throw
                    // inside the policy. Whatever the policy does not absorb propagates out of the
                    // method.
                    response.EnsureSuccessStatusCodeOrPopulateExceptionWithStatusCode();
                    break;
            }

            // The response is returned without reading its content; it is read once the policy
            // finishes.
            return response;
        }

        // get polly policy
        var policy = PollyPolicies.GetRetryPolicyFunc(_settings, _logger, options);

        // send request
        var httpResponseMessage = await policy(SendRequest);

        // read the output
        var content = await httpResponseMessage.Content.ReadAsStringAsync();

        // A success status with a body that deserializes to null is treated as an error, not as an
        // empty token.
        if (httpResponseMessage.IsSuccessStatusCode)
        {
            var newToken = content.Deserialize<LicenseToken>();

            if (newToken != null)
            {
                // ToUnixTimeSeconds counts from the UTC epoch, so the local offset of
                // DateTimeOffset.Now does not change the stamped value.
                return newToken with { LocalUtcTime = DateTimeOffset.Now.ToUnixTimeSeconds() };
            }

            _logger.LogWarning($"Failed to deserialize token response: {content}");

            throw new Exception("Token was not included in response");
        }

        // otherwise validate the response content
        _logger.LogDebug($"Failed to refresh license token: {content}");

        // 401 means the refresh token was rejected. The response body becomes the exception
        // message.
        if (httpResponseMessage.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new InvalidRefreshTokenException(content);
        }

        // 403 maps to InvalidSubscriptionException, the same type raised for trial and
        // expired-subscription failures.
        if (httpResponseMessage.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new InvalidSubscriptionException(content);
        }

        // Reached for 400, 404 and 409, plus any failure status that the policy returned instead
        // of throwing. For example, a 404 ends in the plain Exception below, carrying the body
        // text.
        _logger.LogWarning($"Unexpected response when refreshing license token: {content}");

        throw new Exception(content);
    }

    /// <summary>
    /// Send request to API with the bearer token attached and deserialize the response content.
    /// </summary>
    private async Task<TResponse?> SendAsync<TRequest, TResponse>(AzureAdToken azureAdToken, HttpRequestMessage request, TRequest? requestObject = default, string? errorMessage = null)
    where TRequest : class
    where TResponse : class
    {
        // build the request
        try
        {
            // configure request
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", azureAdToken.AccessToken);

            // With a null requestObject no content is set, so a GET or DELETE goes out without a
            // body.
            if (requestObject != null)
            {
                request.Content = new StringContent(requestObject.Serialize(), Encoding.UTF8, "application/json");
            }

            // send
            var response = await _api.Client.SendAsync(request).ConfigureAwait(false);

            // check for error
            response.EnsureSuccessStatusCodeOrPopulateExceptionWithStatusCode();

            // deserialize if response expects content
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // check for null content
            if (string.IsNullOrEmpty(content)) return null;

            // parse content
            return content.Deserialize<TResponse>();
        }
        catch (JsonException jsonEx)
        {
            // Only deserialization errors are wrapped. An exception thrown inside one catch clause
            // is not handled by its sibling, so this path skips the LogError below.
            throw new InvalidOperationException("Failed to deserialize response", jsonEx);
        }
        catch (Exception ex)
        {
            // Status and network failures are logged at error level with the caller's message,
            // which may be null, and then rethrown unchanged.
            _logger.LogError(ex, errorMessage);
            throw;
        }
    }

    /// <summary>
    /// Disposes only the API wrapper; the settings and logger are left to their owners.
    /// </summary>
    public void Dispose() => _api.Dispose();
}
