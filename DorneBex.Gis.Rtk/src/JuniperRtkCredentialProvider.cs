/*
 * Requests RTK caster credentials and coverage details from a remote HTTP service for a licensed
 * device. GetCredentialsAsync validates the coordinates, activates the license through the license
 * manager when no usable token exists, and posts the request. It then turns specific HTTP status
 * codes into domain exceptions before decrypting the returned password.
 * GetServiceAvailabilityAsync sends the coordinates as a GET query string and falls back to a
 * no-service response. Both calls go through SendRequest, which attaches a bearer token from the
 * license manager to each request.
 */
using AsyncAwaitBestPractices;
using DorneBex.WebApi.Shared;
using DorneBex.WebApi.Shared.Rtk;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.Gis.Rtk
{
    /// <summary>
    /// Provide RtkServiceCredentials to access the RTK caster service.
    /// </summary>
    public class JuniperRtkCredentialProvider
    {
        private HttpClient _client;
        IEncryptionService _encryptionService;
        JuniperRtkLicenseManager _licenseManager;
        ILogger _logger;

        /// <summary>
        /// Used both to serialize requests and to parse responses, so outgoing payloads are
        /// camelCase and incoming property names match case-insensitively.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;

        public JuniperRtkCredentialProvider(HttpClient client, IEncryptionService encryptionService, JuniperRtkLicenseManager licenseManager, ILogger logger)
        {
            _client = client;
            _encryptionService = encryptionService;
            _licenseManager = licenseManager;
            _logger = logger;

            _jsonSerializerOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            };
        }

        /// <summary>
        /// Fetch RTK caster credentials for the given location.
        /// </summary>
        public async Task<RTKServiceCredentials?> GetCredentialsAsync(RTKServiceCredentialsRequest request, CancellationToken cancellationToken = default)
        {
            // NaN fails every comparison, so it is checked explicitly; Math.Abs(NaN) > 90 is false
            // and NaN would otherwise pass. Infinity is rejected by the range checks.
            if (double.IsNaN(request.Latitude) || double.IsNaN(request.Longitude)
                || Math.Abs(request.Latitude) > 90 || Math.Abs(request.Longitude) > 180)
            {
                throw new InvalidOperationException($"Invalid latitude and longitude ({request.Latitude},{request.Longitude})");
            }

            // The `!= false` comparison treats a missing token (null IsExpired) the same as an
            // expired one. Activation therefore runs when there is no license, no token, an
            // expired token or no refresh token.
            if (_licenseManager.ActiveLicense == null || _licenseManager.ActiveLicense?.LicenseToken?.IsExpired != false || _licenseManager.ActiveLicense?.LicenseToken?.RefreshToken == null)
            {
                _logger.LogInformation("Activating RTK license to fetch credentials");
                await _licenseManager.ActivateLicense();
            }

            _logger.LogDebug("Fetching RTK credentials. {lat} {lng} {local}", request.Latitude, request.Longitude, request.UseLocalDatum);

            // `using` disposes the response on every exit path, including the exception branches
            // below.
            using var response = await SendRequest("credentials", request, cancellationToken: cancellationToken);

            if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
            {
                throw new RtkServiceNotAvailableException("RTK service is not available at the requested location");
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                var responseString = await response.Content.ReadAsStringAsync();
                // A 409 is classified only by searching the raw body text for the enum member's
                // name. Any other conflict body is logged and carried in the exception's Response
                // property.
                if (responseString.Contains(RTKReservationFailureReason.ConcurrentSessionExceeded.ToString()))
                {
                    throw new RtkLicenseLimitReachedException("The RTK license is currently in use on another device");
                }
                else
                {
                    _logger.LogError("Unexpected conflict response when fetching RTK credentials: {0}", responseString);
                    throw new RtkServiceReservationConflictException("Unexpected conflict when fetching RTK credentials", responseString);
                }
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger.LogWarning("RTK service rejected license token as unauthorized. Token may have been revoked remotely.");
                throw new RtkLicenseLimitReachedException("The RTK license is no longer valid. It may have been transferred to another device.");
            }

            // Any other non-success status, such as 500, raises HttpRequestException here.
            response.EnsureSuccessStatusCode();

            var creds = await response.Content.ReadFromJsonAsync<RTKServiceCredentials>(_jsonSerializerOptions, cancellationToken);
            if (creds == null) return null;

            // The password arrives encrypted; `with` yields a copy of the record in which only the
            // password is replaced by its decrypted value.
            return creds with { Password = _encryptionService.Decrypt(creds.Password) };
        }

        /// <summary>
        /// Fetch RTK service availability details for a provided location.
        /// </summary>
        public async Task<RTKServiceCoverageResponse> GetServiceAvailabilityAsync(double latitude, double longitude, bool includeDatumInformation = false)
        {
            // Unlike GetCredentialsAsync, NaN coordinates return a no-service result without a
            // network call, and out-of-range values are not checked.
            if (double.IsNaN(latitude) || double.IsNaN(longitude))
            {
                return new RTKServiceCoverageResponse(RtkServiceLevel.NoService, double.NaN, null, null);
            }

            _logger.LogDebug("Fetching RTK service availability. {lat} {lng} {includeDatumInformation}", latitude, longitude, includeDatumInformation);

            // Invariant culture keeps the decimal separator a period whatever the thread culture,
            // so 47.5 is never sent as 47,5. The bool is rendered as True or False.
            var queryString = $"?latitude={latitude.ToString(CultureInfo.InvariantCulture)}&longitude={longitude.ToString(CultureInfo.InvariantCulture)}&includeDatumInformation={includeDatumInformation}";

            using var response = await SendGetRequest($"availability{queryString}");

            response.EnsureSuccessStatusCode();

            var coverage = await response.Content.ReadFromJsonAsync<RTKServiceCoverageResponse>(_jsonSerializerOptions);
            // A JSON null body maps to the same no-service result as NaN input.
            return coverage ?? new RTKServiceCoverageResponse(RtkServiceLevel.NoService, double.NaN, null, null);
        }

        /// <summary>
        /// Null content means the GET request carries no body.
        /// </summary>
        private Task<HttpResponseMessage> SendGetRequest(string endpoint) =>
            SendRequest<object>(endpoint, null, HttpMethod.Get);

        private async Task<HttpResponseMessage> SendRequest<T>(string endpoint, T requestContent, HttpMethod? method = null, CancellationToken cancellationToken = default)
        {
            // Defaults to POST when no method is given, which is how GetCredentialsAsync sends its
            // request.
            method ??= HttpMethod.Post;
            using var httpRequest = new HttpRequestMessage(method, endpoint);

            if (requestContent != null)
            {
                httpRequest.Content = JsonContent.Create(requestContent, null, _jsonSerializerOptions);
            }

            // The token is fetched for each request, after GetCredentialsAsync's activation step,
            // so a freshly activated license is the one used.
            string token = await _licenseManager.GetBestAvailableToken();
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // The endpoint is a relative URI, so it resolves against the HttpClient's base
            // address.
            return await _client.SendAsync(httpRequest, cancellationToken);
        }
    }

    /// <summary>
    /// Exception thrown when there's a conflict creating an RTK caster connection.
    /// </summary>
    public class RtkServiceReservationConflictException : Exception
    {
        /// <summary>
        /// Raw body of the unexpected 409 response, kept so callers can inspect it.
        /// </summary>
        public string Response { get; }

        public RtkServiceReservationConflictException(string message, string response)
            : base(message)
        {
            Response = response;
        }
    }
}
