using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorneBex.Licensing.Exceptions;
using DorneBex.Licensing.Ioc;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Licensing.Utils;

namespace DorneBex.Licensing.Subscription;

/// <summary>
/// Manager of license tokens
/// </summary>
public class LicenseTokenManager : ILicenseTokenManager, IDisposable
{
    private readonly ILogger _logger;
    private readonly ILicensingSettings _settings;
    private readonly HttpClient _client;

    /// <summary>
    /// Constructs a license token manager from settings
    /// </summary>
    /// <param name="logger">The logger to use</param>
    /// <param name="settings">Settings to use</param>
    public LicenseTokenManager(ILogger<LicenseTokenManager> logger, ILicensingSettings settings)
        : this(logger, settings, null)
    {
    }
    
    /// <summary>
    /// Exposes an interface for testing
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="settings"></param>
    /// <param name="client"></param>
    private LicenseTokenManager(ILogger<LicenseTokenManager> logger, ILicensingSettings settings, HttpClient? client)
    {
        // The URL is required even when a client is supplied, because it is checked before the
        // client is chosen.
        if(settings.LicensingApiUrl is null)
            throw new ArgumentNullException(nameof(settings.LicensingApiUrl));
        _logger = logger;
        _settings = settings;
        // A supplied client is used as is, so its BaseAddress must already be set for the relative
        // paths used below; the manager disposes it either way.
        _client = client ?? new HttpClient { BaseAddress = new Uri(settings.LicensingApiUrl) };
    }

    /// <summary>
    /// Constructs a license token manager from settings
    /// </summary>
    /// <param name="logger">The logger to use</param>
    /// <param name="settings">Settings to use</param>
    /// <param name="client">The http client to use</param>
    public static LicenseTokenManager Create(ILogger<LicenseTokenManager> logger, ILicensingSettings settings, HttpClient client) =>
        new(logger, settings, client);

    /// <summary>
    /// Not running until the first healthy check, which is what makes the first IsOnline call
    /// always go to the network.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _lastOnlineCheck = new ();

    /// <summary>
    /// Fetches a license token from an azure ad token 
    /// </summary>
    /// <param name="azureAdToken">The azure ad token to use for authorization</param>
    /// <param name="request">The request body to use when introspecting the license</param>
    /// <returns>A license token</returns>
    public async Task<LicenseToken> AcquireLicenseTokenAsync(AzureAdToken azureAdToken, CreateLicenseTokenRequest request)
    {
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, "/api/licensing/create-license");
        httpRequestMessage.Content = new StringContent(
            request.Serialize(),
            System.Text.Encoding.UTF8,
            "application/json");
        httpRequestMessage.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", azureAdToken.AccessToken);

        // Declared outside the try so the catch can inspect the status code of a failed response.
        HttpResponseMessage? httpResponseMessage = null;

        try
        {
            _logger.LogDebug("Requesting token from license API");
            httpResponseMessage = await _client.SendAsync(httpRequestMessage)
                .ConfigureAwait(false);

            httpResponseMessage.EnsureSuccessStatusCode();

            var responseJson = await httpResponseMessage.Content.ReadAsStringAsync()
                .ConfigureAwait(false);

            var token =  responseJson.Deserialize<LicenseToken>();

            // LocalUtcTime is stamped with this machine's clock at receipt, in Unix seconds, e.g.
            // 1700000000, so later checks can compare against local time rather than the server's.
            return token is not null 
                ? token with {LocalUtcTime = DateTimeOffset.Now.ToUnixTimeSeconds()}
                : throw new FormatException($"Failed to deserialize response: {responseJson}");
        }
        catch
        {
            // The catch only sees a status code if SendAsync returned; network failures leave
            // httpResponseMessage null and are rethrown unchanged. A 409 is reported as the device
            // limit for this assignment, while other statuses and deserialization errors keep
            // their original exception.
            if (httpResponseMessage?.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                throw new DeviceLimitReachedException("Could not complete request because device limit was reached", request.LicenseAssignmentId);
            }

            throw;
        }
    }

    /// <summary>
    /// Retreives a new license token using the refresh token
    /// </summary>
    /// <param name="userAccountId">users unique identifier</param>
    /// <param name="licenseToken">license token containing refresh token</param>
    /// <param name="options">Poly retry policy options passed by the single app which used this assembly via dep injection.</param>
    /// <returns>A license token</returns>
    public async Task<LicenseToken> RefreshLicenseTokenAsync(string userAccountId, LicenseToken licenseToken, PollyRetryPolicyOptions options)
    {
        async Task<HttpResponseMessage> OperationFunc()
        {
            // The request is rebuilt inside the delegate because an HttpRequestMessage cannot be
            // sent twice; each retry attempt needs a fresh message and content.
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, "/api/licensing/refresh-license-limited");
    
            httpRequestMessage.Content = new StringContent(
                JsonSerializerExtensions.Serialize(new
                {
                    licenseToken.RefreshToken,
                    userAccountId
                }),
                System.Text.Encoding.UTF8,
                "application/json");

            _logger.LogTrace("Refreshing license token for user {0}", userAccountId);
            var httpResponseMessage = await _client.SendAsync(httpRequestMessage);
            
            if (!httpResponseMessage.IsSuccessStatusCode)
            {
                var statusCode = httpResponseMessage.StatusCode;
                // These five client-error statuses are returned to the caller instead of thrown,
                // so the retry policy sees them as a completed result and does not retry them; any
                // other failure status throws and becomes eligible for retry.
                if (statusCode is not (System.Net.HttpStatusCode.BadRequest
                    or System.Net.HttpStatusCode.Unauthorized
                    or System.Net.HttpStatusCode.Forbidden
                    or System.Net.HttpStatusCode.NotFound
                    or System.Net.HttpStatusCode.Conflict))
                    httpResponseMessage.EnsureSuccessStatusCodeOrPopulateExceptionWithStatusCode();
            }

            return httpResponseMessage;
        }

        // The policy is built from the settings and options on every call and runs OperationFunc,
        // so the response here is either a success or one of the five passed-through error
        // statuses.
        var httpResponseMessage =  await PollyPolicies.GetRetryPolicyFunc(_settings, _logger, options)(OperationFunc);
        var responseJson = await httpResponseMessage.Content.ReadAsStringAsync();

        if (httpResponseMessage.IsSuccessStatusCode)
        {
            var token =  responseJson.Deserialize<LicenseToken>();

            if (token is not null)
                return token with {LocalUtcTime = DateTimeOffset.Now.ToUnixTimeSeconds()};

            _logger.LogWarning($"Failed to deserialize token response: {responseJson}");
            throw new Exception("Token was not included in response");
        }

        _logger.LogDebug($"Failed to refresh license token: {responseJson}");
        // Only 401 and 403 map to typed exceptions; 400, 404 and 409 fall through to the generic
        // exception carrying the response body.
        if (httpResponseMessage.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            throw new InvalidRefreshTokenException(responseJson);
        }

        if (httpResponseMessage.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            throw new InvalidSubscriptionException(responseJson);
        }
        
        _logger.LogWarning($"Unexpected response when refreshing license token: {responseJson}");
        throw new Exception(responseJson);
    }
    
    /// <summary>
    /// Fetch all devices for a license
    /// </summary>
    /// <param name="azureAdToken">The azure ad token to use for authorization</param>
    /// <param name="licenseAssignmentId">The license assignment id</param>
    /// <returns>The devices registered to the license</returns>
    public async Task<IEnumerable<DeviceDetails>> FetchDevicesAsync(AzureAdToken azureAdToken, string licenseAssignmentId)
    {
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, LicensingAPIEndpoints.GetDevicesInLicense(licenseAssignmentId));
        httpRequestMessage.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", azureAdToken.AccessToken);
        
        var httpResponseMessage = await _client.SendAsync(httpRequestMessage);
        httpResponseMessage.EnsureSuccessStatusCode();

        var json = await httpResponseMessage.Content.ReadAsStringAsync();

        var result =  json.Deserialize<IEnumerable<DeviceDetails>>();

        // A JSON null body yields an empty sequence rather than null.
        return result ?? Enumerable.Empty<DeviceDetails>();
    }

    /// <summary>
    /// Fetch all of the license assignments
    /// </summary>
    /// <param name="azureAdToken">Azure ad token to use for authorization</param>
    /// <returns>The list of assignments</returns>
    public async Task<IReadOnlyList<LicenseAssignment>> FetchLicenseAssignmentsAsync(AzureAdToken azureAdToken)
    {
        var httpRequestMessage =
            new HttpRequestMessage(HttpMethod.Get, "/api/licensing/license-assignments");
        httpRequestMessage.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", azureAdToken.AccessToken);

        var httpResponseMessage = await _client.SendAsync(httpRequestMessage);
            
        httpResponseMessage.EnsureSuccessStatusCode();

        var licensesContent = await httpResponseMessage.Content.ReadAsStringAsync();

        // Only deserialization is wrapped here; HTTP failures above propagate without this
        // logging.
        try
        {
            var result =
                licensesContent.Deserialize<IReadOnlyList<LicenseAssignment>>();

            // A JSON null body yields an empty list rather than null.
            return result ?? Array.Empty<LicenseAssignment>();
        }
        catch (Exception e)
        {
            _logger.LogWarning($"Failed to deserialize: {licensesContent}");
            _logger.LogError(e, "Failed to deserialize license assignments");
            throw;
        }

    }
    
    /// <summary>
    /// Fetch subscription information
    /// </summary>
    /// <param name="token">Azure ad token to use for authorization</param>
    /// <returns>Subscription information</returns>
    public async Task<IReadOnlyList<SubscriptionInformation>> FetchSubscriptionsByUserAccountAsync(AzureAdToken token)
    {
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, $"/api/subscriptions");
        httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);

        var httpResponseMessage = await _client.SendAsync(httpRequestMessage);
        httpResponseMessage.EnsureSuccessStatusCode();

        var json = await httpResponseMessage.Content.ReadAsStringAsync();

        var subscriptions = json.Deserialize<IReadOnlyList<SubscriptionInformation>>();
        
        // A JSON null body yields an empty list rather than null.
        return subscriptions ?? Array.Empty<SubscriptionInformation>();
    }

    /// <summary>
    /// De-activate the license tokens for the device
    /// </summary>
    /// <param name="azureAdToken">The azure ad token to use for authorization</param>
    /// <param name="request">The deactivation request</param>
    public async Task DeactivateUserLicenseTokensAsync(AzureAdToken azureAdToken, DeactivateLicenseRequest request)
    {
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Delete, "/api/licensing/deactivate-license");
        httpRequestMessage.Content = new StringContent(
            request.Serialize(),
            System.Text.Encoding.UTF8,
            "application/json");
        httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", azureAdToken.AccessToken);

        try
        {
            var httpResponseMessage = await _client.SendAsync(httpRequestMessage);
            httpResponseMessage.EnsureSuccessStatusCode();
        }
        catch(Exception e)
        {
            _logger.LogWarning(e, "Could not deactivate license token(s)");
            throw;
        }
    }

    /// <summary>
    /// Gets one of the license tokens that is available to the user when the user does not have a valid license
    /// </summary>
    /// <param name="token">Access token</param>
    /// <returns></returns>
    public async Task<string> GetUnlicensedToken(AzureAdToken token)
    {
        var httpRequestMessage =
            new HttpRequestMessage(HttpMethod.Get, LicensingAPIEndpoints.GetUnlicensedToken(_settings.ApplicationName));
        httpRequestMessage.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", token.AccessToken);

        _logger.LogDebug("Requesting unlicensed token from license API");
        var httpResponseMessage = await _client.SendAsync(httpRequestMessage)
            .ConfigureAwait(false);
        httpResponseMessage.EnsureSuccessStatusCode();

        var licenseToken = await httpResponseMessage.Content.ReadAsStringAsync()
            .ConfigureAwait(false);

        // The raw response body is returned as is, without deserialization.
        return licenseToken;
    }

    /// <summary>
    /// Score a trial subscription for the user and activate the associated licenses
    /// </summary>
    /// <param name="azureAdToken">The ad token from azure</param>
    /// <param name="application">The application name</param>
    /// <returns>Async task</returns>
    public async Task ActivateTrialSubscriptionAsync(AzureAdToken azureAdToken, string? application)
    {
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, "/api/Recurly/CreateRecurlySubscriptionWithTrial");
        httpRequestMessage.Content = new StringContent(
            JsonSerializerExtensions.Serialize(new {application}),
            System.Text.Encoding.UTF8,
            "application/json");
        httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", azureAdToken.AccessToken);

        try
        {
            var httpResponseMessage = await _client.SendAsync(httpRequestMessage);

            httpResponseMessage.EnsureSuccessStatusCode();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not activate trial subscription");
            throw;
        }
    }

    /// <summary>
    /// Get the public keys used by the licensing api
    /// </summary>
    /// <returns>The public keys</returns>
    public async Task<PublicKeys> FetchLicenseTokenPublicKeys()
    {
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, "/.well-known/jwks.json");

        try
        {
            _logger.LogDebug("Fetching public key from licensing API");
            var httpResponseMessage = await _client.SendAsync(httpRequestMessage);
                
            httpResponseMessage.EnsureSuccessStatusCode();

            var responseJson = await httpResponseMessage.Content.ReadAsStringAsync();

            // A JSON null body deserializes to null and is then reported as a FormatException by
            // the next line.
            var json = responseJson is not null ? responseJson.Deserialize<PublicKeys>() : null;
            
            return json ?? throw new FormatException($"Failed to retrieve or deserialize public key from: {responseJson}");
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to fetch licensing API public key");
            throw;
        }
    }

    /// <summary>
    /// Checks if api is online
    /// </summary>
    /// <returns></returns>
    public async Task<bool> IsOnline()
    {
        try
        {
            // The throttle only ever short-circuits to true: the stopwatch is restarted solely on
            // a Healthy reply, so within one minute of a healthy check no request is sent. An
            // unhealthy or failed check leaves the stopwatch alone, so once the minute is up every
            // call hits /liveness until one is healthy again.
            if (_lastOnlineCheck.IsRunning && _lastOnlineCheck.Elapsed.TotalMinutes < 1)
            {
                // Skip this after the last healthcheck and the last healthcheck was healthy.
                // Since we are currently calling this foreach operation being done in the libraries
                // We need to throttle so we aren't calling health check for every operation
                // If the last check was not healthy, we fallback to the standard check and reset that time
                return true;
            }

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, "/liveness");
            _logger.LogDebug("Checking online state");
            var httpResponseMessage = await _client.SendAsync(httpRequestMessage);
                
            httpResponseMessage.EnsureSuccessStatusCode();

            var content = await httpResponseMessage.Content.ReadAsStringAsync();

            // The body must parse as a LicensingApiState name or number and equal Healthy; any
            // other text, an empty body, or another state counts as offline without throwing.
            var result = Enum.TryParse<LicensingApiState>(content, out var state) && state == LicensingApiState.Healthy;
            if (result)
                _lastOnlineCheck.Restart();

            _logger.LogDebug($"Liveness response: {content}");
            return result;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Licensing API online check failed");
            return false;
        }
    }

    /// <summary>
    /// Dispose of the http client
    /// </summary>
    public void Dispose()
    {
        // This disposes the client even when it was passed in through Create, so callers must not
        // reuse that client afterwards.
        _client.Dispose();
    }
}
