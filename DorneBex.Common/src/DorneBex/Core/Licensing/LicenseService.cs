using DorneBex.Core.Properties;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace DorneBex.Core.Licensing;

public class LicenseService : ILicenseService
{
    public const string RegistrationNumberKey = "regnum";
    public const string SoftwareKey = "softwarekey";

    public LicenseService(string licenseUrl, ILogger<LicenseService> logger)
    {
        LicenseServerUrl = licenseUrl;
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string LicenseServerUrl { get; set; }
    protected ILogger Logger { get; }
    protected virtual string ActivateEndpoint => "/activate";
    protected virtual string DeactivateEndpoint => "/deactivate";
    protected virtual string RegisterEndpoint => "/register";
    protected virtual string ValidateEndpoint => "/validate";

    /// <summary>
    /// Sends a request to the license server for license activation.
    /// </summary>
    /// <typeparam name="T">Must implement <see cref="ILicense" />.</typeparam>
    /// <param name="data">The ILicense.</param>
    /// <param name="deactivateRegNum">The registration number of another active device to deactivate.</param>
    /// <returns>
    /// The ILicense returned from the license server.
    /// </returns>
    public async Task<T> Activate<T>(T data, string deactivateRegNum = null)
        where T : ILicense
    {
        if (deactivateRegNum is not null)
        {
            // Only named devices count; when the current registration number is not among them,
            // the other device is not deactivated.
            var foundDevice = data.Devices.Where(d => d.DeviceName != null).FirstOrDefault(d => d.RegistrationNumber == data.RegistrationNumber);
            if (foundDevice is null)
            {
                return await SendLicenseServerRequest(data, ActivateEndpoint);
            }

            // The deactivate request temporarily carries the other device's number, then the
            // current number is restored before activating.
            data.UnencryptedRegistrationNumber = deactivateRegNum;
            await SendLicenseServerRequest(data, DeactivateEndpoint);
            data.UnencryptedRegistrationNumber = data.RegistrationNumber;
            return await SendLicenseServerRequest(data, ActivateEndpoint);
        }

        return await SendLicenseServerRequest(data, ActivateEndpoint);
    }

    /// <summary>
    /// Sends a request to the license server for license validation.
    /// </summary>
    /// <typeparam name="T">Must implement <see cref="ILicense" />.</typeparam>
    /// <param name="data">The ILicense.</param>
    /// <returns>
    /// The ILicense returned from the license server.
    /// </returns>
    public async Task<T> Validate<T>(T data)
        where T : ILicense
        => await SendLicenseServerRequest<T>(data, ValidateEndpoint);

    /// <summary>
    /// Sends a request to the license server for license deactivation.
    /// </summary>
    /// <typeparam name="T">Must implement <see cref="ILicense" />.</typeparam>
    /// <param name="data">The ILicense.</param>
    /// <returns>
    /// The ILicense returned from the license server.
    /// </returns>
    public Task<T> Deactivate<T>(T data)
        where T : ILicense
    {
        // Deactivation posts only the key and registration number rather than the whole serialised
        // licence.
        var variables = new Dictionary<string, string>
        {
            [SoftwareKey] = data.SoftwareKey,
            [RegistrationNumberKey] = data.RegistrationNumber,
        };
        return SendLicenseServerRequest(data, DeactivateEndpoint, variables);
    }

    /// <summary>
    /// Sends a request to the license server for registering.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="data">The data.</param>
    /// <returns></returns>
    public Task<T> Register<T>(T data)
        where T : RegistrationData
        => SendLicenseServerRequest(data, RegisterEndpoint);

    protected virtual IEnumerable<KeyValuePair<string, string>> GetPostVariables<T>(T data)
    {
        // Round-trips through JSON so the post fields use the JSON property names; this requires
        // every serialised value to read back as a string.
        var data2 = JsonConvert.SerializeObject(data);
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(data2);
    }

    /// <summary>
    /// Sends a request to the license server via POST.
    /// </summary>
    /// <typeparam name="T">Must implement <see cref="ILicense" />.</typeparam>
    /// <param name="data">The ILicense.</param>
    /// <param name="endpoint">The url endpoint, e.g. /activate or /deactivate.</param>
    /// <returns>
    /// The ILicense returned from the license server.
    /// </returns>
    protected Task<T> SendLicenseServerRequest<T>(T data, string endpoint)
        where T : ILicenseServerRequest
    {
        var postVariables = GetPostVariables(data);
        return SendLicenseServerRequest(data, endpoint, postVariables);
    }

    private async Task<T> SendLicenseServerRequest<T>(T data, string endpoint, IEnumerable<KeyValuePair<string, string>> postVariables)
        where T : ILicenseServerRequest
    {
        var response = await SendPostRequest<T>(postVariables, endpoint);
        // A non-null error message marks failure even when the HTTP call succeeded; the code is
        // mapped to a status and any unlisted code becomes Unknown.
        if (response.ErrorMessage is not null)
        {
            throw new LicenseServiceException(
                response.ErrorCode switch
                {
                    // mySQL error codes
                    "1406" => LicenseServiceException.StatusCodes.InvalidResponse,
                    "1452" => LicenseServiceException.StatusCodes.InvalidResponse,

                    // license server error codes
                    "101" => LicenseServiceException.StatusCodes.InvalidResponse,
                    "102" => LicenseServiceException.StatusCodes.Expired,
                    "103" => LicenseServiceException.StatusCodes.ActivationsExceeded,
                    "104" => LicenseServiceException.StatusCodes.DeviceDeauthorized,
                    _ => LicenseServiceException.StatusCodes.Unknown,
                },
                resultContent: response.ErrorMessage);
        }

        return response;
    }

    /// <summary>
    /// Sends a request to the License server, using post variables.
    /// </summary>
    /// <param name="postVariables">The post variables.</param>
    /// <returns>
    /// The deserialized server response.
    /// </returns>
    private async Task<T> SendPostRequest<T>(IEnumerable<KeyValuePair<string, string>> postVariables, string endpoint)
    {
        // A new client is created and disposed for every request.
        using var client = new HttpClient();
        // Sending a POST request to SSL site to get license key information.
        var encodedContent = new FormUrlEncodedContent(postVariables);
        // The HTTP status is not checked; the body is parsed whatever the status, and network
        // errors propagate as HttpRequestException.
        var result = await client.PostAsync(new Uri(LicenseServerUrl + endpoint), encodedContent);
        var stringContent = await result.Content.ReadAsStringAsync();

        try
        {
            // get result
            var serverResponse = JsonConvert.DeserializeObject<T>(stringContent);
            return serverResponse;
        }
        catch (Exception ex)
        {
            // The raw body is logged and kept in the exception to show what the server actually
            // returned.
            Logger.LogError(ex, "{activationErrorWhileDeserializingResponse}: {stringContent}", CommonResources.License_ErrorWhileDeserializingResponse, stringContent);
            throw new LicenseServiceException(
                LicenseServiceException.StatusCodes.InvalidResponse,
                stringContent,
                innerException: ex);
        }
    }
}
