/*
 * Asynchronous client for a scanner server in which each call returns its own typed response:
 * connection, status, self test, crop and model selection, log level, serial port, data sync and
 * scan export.
 */
using System.Threading.Tasks;
using ELBELIA.Devices.Scio.Api;

namespace ELBELIA.Devices.Scio;

public interface IScioApiClient
{
    Task<ConnectResponse> Connect();

    Task<DataSyncResponse>
        DataSync(bool enable);

    Task<ExportScanResponse> ExportScans();

    Task<CodeVersionResponse> GetCodeVersion();

    Task<GetCropResponse> GetCrop();

    Task<GetModelsResponse> GetModels(bool allowCached = true);

    Task<IsConnectedResponse> IsConnected();

    /// <summary>
    /// Latitude and longitude are nullable, so a scan can be requested without a location.
    /// </summary>
    Task<ScanResponse> Scan(string plotId, string[] plotIdFields, double? latitude, double? longitude,
        string grainGageId);

    Task<SelfTestResponse> SelfTest();

    Task<SetCropResponse> SetCrop(string crop);

    Task<SetLogLevelResponse> SetLogLevel(ServerLogLevel logLevel);

    Task<SetPortResponse> SetPort(string serialPort);

    Task<StatusResponse> Status();
}
