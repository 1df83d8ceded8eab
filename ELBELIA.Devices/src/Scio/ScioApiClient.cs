/*
 * Calls a local SCiO HTTP service with one public method per endpoint, and every method funnels
 * through MakeRequestAsync. That method serializes any request body as JSON, sends it uncached
 * with a 20-second timeout and deserializes the reply into the requested type. Scan, GetCrop,
 * GetModels and SetCrop then rewrite constituent and model names by removing "unified_". GetModels
 * keeps its reply in an instance field and reuses it until a caller passes allowCached false. Web
 * errors are translated into ScioDeviceException or ScioLicenseExpiredException where the code
 * recognizes them, and rethrown otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading.Tasks;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.Scio.Api;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ELBELIA.Devices.Scio
{
    public class ScioApiClient : IScioApiClient
    {
        public static Uri DefaultBaseUri
        {
            // The trailing slash makes relative endpoints such as "scan" resolve beneath v1/;
            // without it, the combining Uri constructor would replace the v1 segment.
            get { return new Uri("http://localhost:8080/v1/"); }
        }

        /// <summary>
        /// Method names are lower-case here; MakeRequestAsync compares them case-insensitively and
        /// upper-cases them for the request.
        /// </summary>
        private const string PostMethod = "post";
        private const string PatchMethod = "patch";
        private const string GetMethod = "get";
        private const string ScanEndPoint = "scan";
        private const string ConnectEndPoint = "connect";
        private const string DataSyncEndPoint = "data_sync";
        private const string ExportScansEndPoint = "export_scans";
        private const string IsConnectedEndPoint = "is_connected";
        private const string StatusEndPoint = "status";
        private const string CodeVersionEndPoint = "code_version";
        private const string CropEndPoint = "crop";
        private const string ModelsEndPoint = "models";
        private const string SelfTestEndPoint = "self_test";
        private const string LogsEndPoint = "logs";
        private const string PortEndPoint = "port";
        private readonly Uri _baseUri;
        private readonly ILogger _logger;
        /// <summary>
        /// Shared by all GetModels calls on this instance and replaced on every uncached fetch.
        /// </summary>
        private GetModelsResponse _cachedGetModelsResponse;

        public ScioApiClient(ILogger<ScioApiClient> logger)
        {
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this._baseUri = DefaultBaseUri;
        }

        public async Task<ScanResponse> Scan(string plotId, string[] plotIdFields, double? latitude, double? longitude, string grainGageId)
        {
            var response = await MakeRequestAsync<ScanRequest, ScanResponse>(
                PostMethod, ScanEndPoint, new ScanRequest
                {
                    PlotId = plotId,
                    PlotIdFields = plotIdFields,
                    Latitude = latitude,
                    Longitude = longitude,
                    GrainGageId = grainGageId
                });

            // A null Results makes the lifted comparison false, so nothing is rewritten. Keys are
            // renamed, e.g. "unified_protein" becomes "protein"; if two keys normalize to the same
            // name, ToDictionary throws ArgumentException.
            if (response.Results?.Count > 0)
            {
                response.Results = response.Results.ToDictionary(kv => NormalizeConstituentName(kv.Key), kv => kv.Value);
            }

            return response;
        }

        public async Task<ConnectResponse> Connect()
        {
            var response = await MakeRequestAsync<ConnectResponse>(PostMethod, ConnectEndPoint);

            return response;
        }

        public async Task<DataSyncResponse> DataSync(bool enable)
        {
            var response = await MakeRequestAsync<DataSyncRequest, DataSyncResponse>(
                PatchMethod, DataSyncEndPoint, new DataSyncRequest
                {
                    Enable = enable
                });

            return response;
        }

        public async Task<ExportScanResponse> ExportScans()
        {
            var response = await MakeRequestAsync<ExportScanResponse>(PostMethod, ExportScansEndPoint);

            return response;
        }

        public async Task<IsConnectedResponse> IsConnected()
        {
            var response = await MakeRequestAsync<IsConnectedResponse>(GetMethod, IsConnectedEndPoint);

            return response;
        }

        public async Task<StatusResponse> Status()
        {
            var response = await MakeRequestAsync<StatusResponse>(GetMethod, StatusEndPoint);

            return response;
        }

        public async Task<CodeVersionResponse> GetCodeVersion()
        {
            var response = await MakeRequestAsync<CodeVersionResponse>(GetMethod, CodeVersionEndPoint);

            return response;
        }

        public async Task<GetCropResponse> GetCrop()
        {
            var response = await MakeRequestAsync<GetCropResponse>(GetMethod, CropEndPoint);

            if (response?.Models != null)
            {
                response.Models = response.Models.Select(NormalizeConstituentName).ToArray();
            }

            return response;
        }

        public async Task<GetModelsResponse> GetModels(bool allowCached = true)
        {
            // Fetches when forced or when nothing is cached; a null reply leaves the cache null,
            // so the next call fetches again.
            if (!allowCached || _cachedGetModelsResponse == null)
            {
                _cachedGetModelsResponse = await MakeRequestAsync<GetModelsResponse>(GetMethod, ModelsEndPoint);

                if (_cachedGetModelsResponse?.Crops?.Length > 0)
                {
                    foreach (var m in _cachedGetModelsResponse.Crops)
                    {
                        m.Models = m.Models.Select(NormalizeConstituentName).ToArray();
                    }
                }
            }

            return _cachedGetModelsResponse;
        }

        public async Task<SelfTestResponse> SelfTest()
        {
            var response = await MakeRequestAsync<SelfTestResponse>(PostMethod, SelfTestEndPoint);

            return response;
        }


        public async Task<SetCropResponse> SetCrop(string crop)
        {
            var response = await MakeRequestAsync<SetCropRequest, SetCropResponse>(
                PatchMethod, CropEndPoint, new SetCropRequest(crop));

            if (response?.Models != null)
            {
                response.Models = response.Models.Select(NormalizeConstituentName).ToList();
            }

            return response;
        }

        /// <summary>
        /// Returns the task without awaiting it; because MakeRequestAsync is async, its exceptions
        /// still surface when the caller awaits.
        /// </summary>
        public Task<SetLogLevelResponse> SetLogLevel(ServerLogLevel logLevel)
        {
            var response = MakeRequestAsync<SetLogLevelRequest, SetLogLevelResponse>(PatchMethod, LogsEndPoint, new SetLogLevelRequest(logLevel));

            return response;
        }

        public async Task<SetPortResponse> SetPort(string serialPort)
        {
            var response = await MakeRequestAsync<SetPortRequest, SetPortResponse>(
                PatchMethod, PortEndPoint, new SetPortRequest(serialPort));

            return response;
        }

        private static string NormalizeConstituentName(string s)
        {
            // Removes every occurrence, not only a leading one, e.g. "unified_oil" becomes "oil".
            return s.Replace("unified_", string.Empty);
        }

        private Task<TOut> MakeRequestAsync<TOut>(string method, string endpoint)
        {
            // Passes null parameters, so no request body is written.
            return this.MakeRequestAsync<object, TOut>(method, endpoint, null);
        }

        private async Task<TOut> MakeRequestAsync<TIn, TOut>(string method, string endpoint, TIn parameters)
        {
            try
            {
                // A GET with parameters throws NotImplementedException; the catch below handles
                // only WebException, so this reaches the caller unchanged.
                if (method.Equals("GET", StringComparison.InvariantCultureIgnoreCase) && parameters != null)
                {
                    throw new NotImplementedException();
                }

                var uri = new Uri(this._baseUri, endpoint);

                var request = WebRequest.CreateHttp(uri);
                // NoCacheNoStore makes each call reach the service instead of returning a cached
                // copy of status-type replies.
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                request.Method = method.ToUpperInvariant();
                // Timeout in milliseconds, i.e. 20 seconds.
                request.Timeout = 20000;

                if (!method.Equals("GET", StringComparison.InvariantCultureIgnoreCase) && parameters != null)
                {
                    // A body is sent only for non-GET calls with parameters. ContentLength is the
                    // UTF-8 byte count, not the character count, so "é" counts as 2.
                    var json = JsonConvert.SerializeObject(parameters);
                    var bytes = Encoding.UTF8.GetBytes(json);
                    request.ContentLength = bytes.Length;
                    request.ContentType = "application/json";
                    this._logger.LogDebug("SCIO request data:{0}", json);

                    // The using declaration disposes the request stream at the end of this block,
                    // which closes the upload before GetResponseAsync runs.
                    using var requestStream = request.GetRequestStream();
                    await requestStream.WriteAsync(bytes, 0, bytes.Length);
                }

                // An HTTP error status throws WebException with ProtocolError, which the catch
                // block handles.
                var response = await request.GetResponseAsync();
                var responseStream = response.GetResponseStream();
                if (responseStream == null)
                {
                    throw new InvalidOperationException();
                }

                var sr = new StreamReader(responseStream);

                using (sr)
                {
                    var json = await sr.ReadToEndAsync();
                    this._logger.LogDebug("SCiO API EndPoint:{0} raw response:\n {1}", endpoint, json);

                    // A body of "null" deserializes to default(TOut), which callers receive as is.
                    return JsonConvert.DeserializeObject<TOut>(json);
                }
            }
            catch (WebException wex)
            {
                // The service could not be reached, so the error is reported with the localized
                // not-connected message and keeps the original as inner exception.
                if (wex.Status == WebExceptionStatus.ConnectFailure)
                {
                    throw new ScioDeviceException(Resource.ScioModule_SCiO_Scan_Request_Failed_Device_Not_Connected_Message, wex);
                }

                // An error body is read only when the server actually responded.
                var response = wex.Response as HttpWebResponse;
                if (response != null)
                {
                    ScioErrorLicenseExpiredResponse licenseExpiredResponse = null;
                    // Any failure while reading or parsing the error body is logged as a warning
                    // and swallowed, so the status-based handling below still runs.
                    try
                    {
                        var responseStream = response.GetResponseStream();
                        if (responseStream == null)
                        {
                            throw new InvalidOperationException();
                        }

                        var sr = new StreamReader(responseStream);

                        using (sr)
                        {
                            var json = await sr.ReadToEndAsync();
                            this._logger.LogError("SCiO API raw error response:\n {0}", json);

                            var errResponse = JsonConvert.DeserializeObject<ScioErrorResponse>(json);

                            // Parses the body twice: first the generic shape to read the error
                            // type, then the license shape from the same JSON to get its
                            // expiration date.
                            if (errResponse.ErrorType == "LicenseExpired")
                            {
                                licenseExpiredResponse = JsonConvert.DeserializeObject<ScioErrorLicenseExpiredResponse>(json);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this._logger.LogWarning(ex, "Failed to parse SCIO error response.");
                    }

                    if (licenseExpiredResponse != null)
                    {
                        throw new ScioLicenseExpiredException("SCiO request failed. The SCiO license has expired.", wex, licenseExpiredResponse.ExpirationDate);
                    }
                }

                // Any other HTTP error status becomes a generic not-ready exception with no inner
                // exception.
                if (wex.Status == WebExceptionStatus.ProtocolError)
                {
                    throw new ScioDeviceException("Scio Scan Request failed. Service Not Ready.");
                }

                // Other web failures, such as timeouts, are rethrown with their original stack
                // trace.
                throw;
            }
        }
    }
}
