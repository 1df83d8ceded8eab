/*
 * Drives one sensor through a service API client, and uses the emulated client instead whenever
 * the device's emulator flag is set. TryConnect retries Connect through TryRetryConnect and first
 * runs an overdue scan export; the background poll, PollDiagnostics calling UpdateStatus,
 * reconnects after a drop. Scan builds a plot ID from the field location, calls the API, and
 * StoreScanData writes crop, plot, scan ID, errors, temperature and offset-adjusted constituent
 * values into properties before StoreSubCycleData hands all of them to the device's grain
 * measurement aggregator. UpdateModelInfo refreshes versions, crops, license and active crop, and
 * only then rebuilds the constituent properties from ConstituentNames. The tracked constituent
 * list, IsConnected and the export flags in ScioSettings are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.Properties;
using ELBELIA.Devices.Scio;
using ELBELIA.Devices.Scio.Api;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.DeviceProperties;
using ELBELIA.Devices.VCG.Emulator.H3;
using ELBELIA.Devices.VCG.Properties;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ELBELIA.Devices.VCG.Scio;

/// <summary>
///     Module for the SCiO moisture sensing device.
/// </summary>
/// <remarks>
///     Handles communications with the SCiO sensor, responsible for setting up
///     the local wifi network that the SCiO sensor operates on. Manages the data
///     export process that makes SCiO scan data available for pickup from the
///     <see cref="H3GrainGage" /> device.
/// </remarks>
public partial class ScioModule : DeviceModule
{
    /// <summary>
    /// Milliseconds between connect attempts; the default for TryConnect.
    /// </summary>
    internal const int ConnectRetryInterval = 5000;
    /// <summary>
    /// Milliseconds the diagnostics poller waits between UpdateStatus calls, i.e. 30 seconds.
    /// </summary>
    private const int IsConnectedPollInterval = 30000;
    /// <summary>
    /// Default attempt count for TryConnect; TryRetryConnect makes exactly this many Connect calls.
    /// </summary>
    internal const int MaxConnectRetries = 4;

    private readonly ScioApiClient _apiClient;
    /// <summary>
    /// Constituent properties written by each scan; it can also hold the device's Moisture property
    /// when a constituent name contains "moisture".
    /// </summary>
    private readonly List<DeviceProperty> _constituentDataSourceProperties;
    private readonly EmulatedScioApiClient _emulatedApiClient;
    private readonly H3GrainGage _h3;

    private DeviceProperty _cropNameDeviceProperty;
    private DeviceProperty _deviceIdDeviceProperty;
    private CancellationTokenSource _diagnosticsPollingCancellation;
    private Task _diagnosticsPollingTask;
    private DeviceProperty _plotIdDeviceProperty;
    /// <summary>
    /// Set after a reconnect fails in UpdateStatus so later polls keep retrying while IsConnected
    /// is false; cleared once a poll reports connected.
    /// </summary>
    private bool _reconnectPending;
    private DeviceProperty _scanIdDeviceProperty;

    private DeviceProperty _scioConnectedProperty;
    /// <summary>
    /// Null until Initialize reads the service's support flag; the ScioLoggingLevel setter drops
    /// writes unless this is true.
    /// </summary>
    private bool? _logLevelAllowed;
    /// <summary>
    /// Level to send to the service; zero means none chosen yet, and Initialize then takes the
    /// current level or Info.
    /// </summary>
    private ServerLogLevel _overrideLogLevel;
    private DeviceProperty _scioCodeVersionProperty;
    private DeviceProperty _scioDataSyncEnabledProperty;
    private DeviceProperty _scioLoggingLevelProperty;
    /// <summary>
    /// True while UpdateStatus copies the service's sync flag into the property, so the
    /// ValueReceived handler returns without calling the service if it fires for that write.
    /// </summary>
    private bool _suppressDataSyncEnabledChanged;
    private DeviceProperty _scioDeviceIdProperty;
    private DeviceProperty _scioFirmwareVersionProperty;
    private DeviceProperty _scioGrainGageDsp;
    private DeviceProperty _scioLastDataSyncProperty;
    private DeviceProperty _scioLicenseExpirationDateProperty;
    private DeviceProperty _scioMoistureAliasProperty;
    private DeviceProperty _scioScanResultErrorMsgProperty;
    private DeviceProperty _scioTemperatureProperty;

    /// <summary>
    ///     Initializes a new instance of the <see cref="ScioModule" /> class for a 
    /// </summary>
    /// <param name="loggerFactory">Factory to create loggers.</param>
    /// <param name="device"></param>
    /// <remarks>Intended for use by DNX in integrated applications.</remarks>
    public ScioModule(H3GrainGage device, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        _apiClient = new ScioApiClient(loggerFactory.CreateLogger<ScioApiClient>());
        _emulatedApiClient = new EmulatedScioApiClient();
        _h3 = device;
        // Settings are read from the device's configuration root.
        ScioSettings = new ScioSettings(_h3.ConfigurationRoot);
        // Must precede Load, because property-backed members such as ScioDataSyncEnabled
        // dereference fields that RegisterProperties assigns.
        RegisterProperties();
        ScioSettings.Load(this);
        _constituentDataSourceProperties = new List<DeviceProperty>();
    }

    /// <summary>
    /// Minimum time since the last export before TryConnect exports pending scans again.
    /// </summary>
    public TimeSpan ExportInterval { get; set; } = TimeSpan.FromDays(7);
    public string ActiveCrop { get; private set; }

    /// <summary>
    /// Chosen on every access, so switching the emulator flag changes the client for all later
    /// calls.
    /// </summary>
    public IScioApiClient ApiClient => _h3.EnableEmulator
        ? _emulatedApiClient
        : _apiClient;

    public string[] AvailableCrops { get; private set; }

    public string CodeVersion
    {
        get => (string)_scioCodeVersionProperty.Value;
        private set => _scioCodeVersionProperty.SetValue(value);
    }

    public IReadOnlyList<DeviceProperty> ConstituentDataSourceProperties => _constituentDataSourceProperties;

    public string[] ConstituentNames { get; private set; }

    /// <summary>
    /// Null until a successful TryConnect stores the ID the service reported.
    /// </summary>
    public string DeviceId => _deviceIdDeviceProperty?.Value as string;

    public string ErrorMessage { get; private set; }

    /// <summary>
    ///     Gets connection state.
    /// </summary>
    public bool IsConnected
    {
        get => GetValue<bool>();
        private set => SetValue( value );
    }

    public DateTime LicenseExpiration { get; private set; }

    public bool ScioDataSyncEnabled
    {
        get => (bool)_scioDataSyncEnabledProperty.Value;
        set => _scioDataSyncEnabledProperty.SetValue(value);
    }

    public ServerLogLevel ScioLoggingLevel
    {
        get => GetValue<ServerLogLevel>();
        set
        {
            // While support is unknown (null) or false the write is ignored, so before Initialize
            // no level can be set.
            if (_logLevelAllowed is true)
            {
                SetValue( value );
            }
        }
    }

    public string ScioFirmwareVersion
    {
        get => (string)_scioFirmwareVersionProperty.Value;
        private set => _scioFirmwareVersionProperty.SetValue(value);
    }

    public string ScioLastDataSync
    {
        get => (string)_scioLastDataSyncProperty.Value;
        private set => _scioLastDataSyncProperty.SetValue(value);
    }

    public ScioSettings ScioSettings { get; }

    public double Temperature => Convert.ToDouble(_scioTemperatureProperty.Value);

    private async Task Initialize()
    {
        // One call gives the code version, firmware version and whether a logging level can be
        // set.
        var codeVersion = await ApiClient.GetCodeVersion().ConfigureAwait(false);
        CodeVersion = codeVersion.Version;
        ScioFirmwareVersion = codeVersion.FirmwareVersion;
        // ??= keeps the first answer, so later Initialize calls do not change support.
        _logLevelAllowed ??= codeVersion.SupportsLoggingLevel;
        if (_overrideLogLevel == 0)
        {
            // Example: with no override and a current level of 0, the override becomes Info; a
            // nonzero current level is kept as the override.
            _overrideLogLevel = ScioLoggingLevel == 0 ? ServerLogLevel.Info : ScioLoggingLevel;
        }

        // Takes effect only when _logLevelAllowed is true, because the setter checks it.
        ScioLoggingLevel = _overrideLogLevel;
    }

    /// <summary>
    ///     Gets a list of scan CSV and JPG files from the module API and creates
    ///     a ZIP archive of the files. Files are deleted after they are archived.
    /// </summary>
    /// <returns>A task to wait on, resolves to a file path to the data archive.</returns>
    public async Task<string> ExportScans()
    {
        Logger.LogInformation("Exporting SCiO scans.");
        // The service builds the archive and returns its path.
        var export = await ApiClient.ExportScans().ConfigureAwait(false);
        Logger.LogInformation( "Scans exported to {0}.", export.ZipPath );

        // Reached only if the API call returned; when it throws, ExportPending stays true and the
        // next TryConnect tries again.
        ScioSettings.ExportPending = false;
        // Local time, compared against DateTime.Now in TryConnect.
        ScioSettings.LastExport = DateTime.Now;
        ScioSettings.Save(this);

        return export.ZipPath;
    }

    /// <summary>
    ///     Begins a SCiO self test scan.
    /// </summary>
    /// <returns>Task to wait on, resolves to the <see cref="SelfTestResponse" /> result.</returns>
    public async Task<SelfTestResponse> PerformSelfTestScan()
    {
        Logger.LogInformation("Performing self-test scan");
        // Connects first when the service reports the sensor as not connected.
        await EnsureScioServiceConnection().ConfigureAwait(false);
        return await ApiClient.SelfTest().ConfigureAwait(false);
    }

    /// <summary>
    ///     Ensures that the SCiO service is running in order to communicate with the sensor.
    /// </summary>
    /// <returns>
    ///     A task that, when completed, indicates that the SCiO service is running.
    /// </returns>
    private async Task EnsureScioServiceConnection()
    {
        var isConnectedResponse = (await ApiClient.IsConnected()
            .ConfigureAwait(false));

        // A null response and a null or false flag both count as not connected.
        if (isConnectedResponse?.ScioIsConnected is not true)
        {
            Logger.LogDebug("SCiO service is not connected to sensor");
            
            var connectResponse = await ApiClient.Connect()
                .ConfigureAwait(false);

            if (connectResponse?.ScioIsConnected is not true)
            {
                // Only an error text containing "timeout" (case-sensitive) throws; any other
                // failure is logged and the caller goes on with its request.
                if (connectResponse?.ErrorMessage?.Contains("timeout") == true)
                {
                    throw new ScioDeviceException(Resource.ScioModule_SCiO_Scan_Request_Failed_Device_Not_Connected_Message);
                }

                Logger.LogWarning("Unable to determine if SCiO is connected.");
            }
        }
    }

    /// <summary>
    ///     Resets the moisture sensor on the DSP board.
    /// </summary>
    public async Task ResetDevice()
    {
        try
        {
            // A failed reset is logged, not thrown, so the delay below always runs.
            await _h3.Commands.MoistureSensor.ResetMoistureSensor().ConfigureAwait( false );
        }
        catch (Exception ex)
        {
            Logger.LogError( ex, "ResetMoistureSensor command failed." );
        }
        // Fixed 1.2 second wait after the reset command, whether or not it succeeded.
        await Task.Delay( 1200 ).ConfigureAwait( false );
    }

    /// <summary>
    ///     Perform a scan with the SCiO device.
    /// </summary>
    /// <param name="cycle"></param>
    /// <param name="subcycle"></param>
    /// <returns></returns>
    /// <exception cref="ScioDeviceException"></exception>
    public async Task Scan( int cycle, int subcycle )
    {
        // A missing provider and a provider that returns null both end in the placeholder location
        // below.
        var fieldLocations = _h3.FieldLocationProvider is not null
            ? await _h3.FieldLocationProvider.GetLocation().ConfigureAwait( false )
            : null;

        if (fieldLocations is null)
        {
            Logger.LogWarning("No location information is available for SCiO scan metadata. Ensure that the H3GrainGage device has a FieldLocationProvider object.");
            // Placeholder with zero coordinates so the plot ID and the API call still receive
            // values.
            fieldLocations = new FieldLocationInfo("Unknown,", 0, 0, 0, 0);
        }

        // Example: map M1, range 3, row 7, cycle 2, subcycle 1 gives "M1-3-7-2-1"; the five parts
        // follow the order of the metadata names below.
        var observerNameAndPassNumber = $"{fieldLocations.Map}-{fieldLocations.DisplayRange}-{fieldLocations.DisplayRow}-{cycle}-{subcycle}";
        var metadata = new[] { "map", "range", "row", "cycle", "subcycle" };
        Logger.LogInformation("Starting SCiO scan for {PlotId}.", observerNameAndPassNumber);

        // Written before the scan, so the plot ID is present even when the scan fails and
        // ResetScioScanData records the sub-cycle.
        await _plotIdDeviceProperty.TrySetValueAsync(observerNameAndPassNumber).ConfigureAwait( false );

        // Device serial number, or the machine name when none is available.
        var grainGageId = GetGrainGageId();

        try
        {
            var response = await ApiClient.Scan(
                    observerNameAndPassNumber,
                    metadata,
                    fieldLocations.Latitude,
                    fieldLocations.Longitude,
                    grainGageId)
                .ConfigureAwait(false);

            // Inside the try, so an error while storing results is also reset and wrapped.
            await StoreScanData(response, grainGageId).ConfigureAwait( false );
        }
        catch (Exception exception)
        {
            Logger.LogError( exception, "ScioModule SCiO scan request failed" );
            // Zeroes every constituent and records the message before rethrowing, so the sub-cycle
            // still gets a data row.
            await ResetScioScanData(exception.Message).ConfigureAwait( false );
            // A ScioDeviceException passes through unchanged; any other exception is wrapped with
            // the original as inner exception.
            if (exception is ScioDeviceException)
            {
                throw;
            }

            throw new ScioDeviceException(Resource.ScioModule_SCiO_Scan_Request_Failed, exception);
        }

        // Reached only after a successful scan; saving only on the change from false to true
        // avoids one settings write per scan.
        if (!ScioSettings.ExportPending)
        {
            ScioSettings.ExportPending = true;
            ScioSettings.Save( this );
        }
    }

    /// <summary>
    ///     Set the active crop type on the SCiO device.
    /// </summary>
    /// <param name="cropName">Crop type to set as active.</param>
    /// <returns>Task to wait on.</returns>
    public async Task SetActiveCrop(string cropName)
    {
        try
        {
            // The local crop-name property changes only after the service accepts the crop.
            await ApiClient.SetCrop( cropName ).ConfigureAwait(false);
            await _cropNameDeviceProperty.SetValueAsync(cropName).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var error = string.Format(Resource.ScioModule_Failed_To_Set_Active_Crop_To_0_Message, cropName);
            Logger.LogError(ex, error);
            throw new DeviceCommandException(error, ex);
        }

        // Outside the try, so its errors propagate unwrapped; it rebuilds the constituent
        // properties for the new crop's models.
        await UpdateModelInfo().ConfigureAwait( false );
    }

    /// <summary>
    ///     Allows data sync utility to sync with the cloud.
    /// </summary>
    public async Task<DataSyncResponse> SetDataSyncEnabled(bool enable)
    {
        Logger.LogInformation("Setting Data Sync to {0}", enable);
        await EnsureScioServiceConnection().ConfigureAwait(false);
        return await ApiClient.DataSync(enable).ConfigureAwait(false);
    }

    /// <summary>
    ///     Attempt to connect to the SCiO device, retry a number of times on failure.
    /// </summary>
    /// <param name="maxRetries">Maximum retries. Total attempts will be <see cref="maxRetries" /> + 1</param>
    /// <param name="retryInterval">Time to wait between attempts.</param>
    /// <returns>Genuine bool in task on completion.</returns>
    public async Task<bool> TryConnect(int maxRetries = MaxConnectRetries, int retryInterval = ConnectRetryInterval)
    {
        IsEnabled = true;

        // Example: with the default seven-day interval, a pending export last made eight days ago
        // runs here; an export failure is reported as an error event but the connect still goes
        // ahead.
        if (ScioSettings.ExportPending && DateTime.Now.Subtract(ScioSettings.LastExport) >= ExportInterval)
        {
            try
            {
                await ExportScans().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogError( ex, "Failed to export scans." );
                RaiseErrorOccurred( new ErrorEventArgs( Resource.Failed_to_export_SCiO_scan_data, ex ) );
            }
        }
        
        // Item1 is the last Connect response and Item2 the last exception thrown by any attempt.
        var result = await TryRetryConnect(maxRetries, retryInterval).ConfigureAwait(false);
        IsConnected = result.Item1?.ScioIsConnected == true;

        if (IsConnected)
        {
            // The sensor ID from the service is stored only on success.
            await _deviceIdDeviceProperty.SetValueAsync(result.Item1?.DeviceId).ConfigureAwait(false);
            ErrorMessage = string.Empty;
            Logger.LogInformation("SCiO connection successful. DeviceId: {0}.", result.Item1?.DeviceId);
            return true;
        }

        // When not connected, the last attempt's exception is thrown even if a later attempt
        // returned a response without throwing.
        if (result.Item2 != null)
        {
            throw result.Item2;
        }

        // Reached when no attempt threw and none reported connected, including when maxRetries is
        // zero.
        Logger.LogError("SCiO Service API indicated the sensor was not connected");
        return false;
    }

    /// <summary>
    /// </summary>
    /// <param name="maxRetries"></param>
    /// <param name="retryInterval"></param>
    /// <returns></returns>
    public async Task<Tuple<ConnectResponse, Exception>> TryRetryConnect(int maxRetries, int retryInterval)
    {
        IsEnabled = true;

        Logger.LogInformation("Determining if SCiO IsConnected");

        ConnectResponse connectResponse = null;
        Exception exception = null;

        // Attempts run from 1 to maxRetries, so 4 gives four Connect calls and 0 gives none,
        // leaving the response null.
        for (var attemptNumber = 1; attemptNumber <= maxRetries; attemptNumber++)
        {
            // No wait before the first attempt; with the defaults, four attempts include three
            // 5-second delays, 15 seconds in all.
            if (attemptNumber > 1 && retryInterval > 0)
            {
                await Task.Delay(retryInterval).ConfigureAwait(false);
            }

            try
            {
                Logger.LogInformation( $"Starting attempt {attemptNumber} of {maxRetries} to connect to SCiO" );
                connectResponse = await ApiClient.Connect()
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogWarning( ex, $"Attempt {attemptNumber} of {maxRetries} to connect to SCiO was unsuccessful" );
                exception = ex;
                // A throwing attempt leaves the response from any earlier attempt in place.
                continue;
            }

            // A response saying not connected does not end the loop; the next attempt still runs.
            if (connectResponse?.ScioIsConnected == true)
            {
                Logger.LogInformation( "SCiO connection was successful" );
                break;
            }
        }

        // Both values come from the last response only; when every attempt threw they are null and
        // false.
        ErrorMessage = connectResponse?.ErrorMessage;
        IsConnected = connectResponse?.ScioIsConnected == true;

        if (!IsConnected)
        {
            Logger.LogWarning( "SCiO connection aborted due to exceeding retry count" );
        }

        return new Tuple<ConnectResponse, Exception>( connectResponse, exception );
    }

    public void UnRegisterScioModuleProperties()
    {
        // Undoes what RegisterScioModuleProperties adds: diagnostics, the error-message data
        // source, the sync setting, the Moisture dependencies and the aggregated constituents.
        UnregisterDiagnostic(_scioConnectedProperty, ReservedPropertyGroupings.MoistureCategory);
        UnregisterDiagnostic(_scioTemperatureProperty, ReservedPropertyGroupings.MoistureCategory);
        UnregisterDiagnostic(_scioCodeVersionProperty, ReservedPropertyGroupings.MoistureCategory);
        UnregisterDiagnostic(_scioLicenseExpirationDateProperty, ReservedPropertyGroupings.MoistureCategory);
        UnregisterDiagnostic(_scioFirmwareVersionProperty, ReservedPropertyGroupings.MoistureCategory);
        UnregisterDiagnostic(_scioLastDataSyncProperty, ReservedPropertyGroupings.MoistureCategory);

        UnregisterDataSource(_scioScanResultErrorMsgProperty);

        UnregisterSetting(_scioDataSyncEnabledProperty);

        // Dependencies are removed from the device's Moisture property by property name.
        _h3.Moisture.UnregisterDependency(_cropNameDeviceProperty.Name);
        _h3.Moisture.UnregisterDependency(_plotIdDeviceProperty.Name);
        _h3.Moisture.UnregisterDependency(_scanIdDeviceProperty.Name);
        _h3.Moisture.UnregisterDependency(_scioGrainGageDsp.Name);
        _h3.Moisture.UnregisterDependency(_scioScanResultErrorMsgProperty.Name);

        _h3.GrainMeasurementAggregator.RemoveAggregatedProperty(_scioScanResultErrorMsgProperty);
        _h3.Moisture.UnregisterDependency(_scioMoistureAliasProperty.Name);
        _h3.Moisture.UnregisterDependency(_scioTemperatureProperty.Name);

        // If the list holds the device's Moisture property, it is removed from aggregation and
        // data sources too.
        foreach (var constituentProperty in _constituentDataSourceProperties)
        {
            _h3.GrainMeasurementAggregator.RemoveAggregatedProperty(constituentProperty);

            UnregisterDataSource(constituentProperty);
        }

        // CreateConstituentDataSources sets this back to true after it re-registers.
        IsConnected = false;
    }


    /// <summary>
    ///     Updates available crops, license expiration date, the active crop, and the constituent data source properties.
    /// </summary>
    public async Task UpdateModelInfo()
    {
        // Initialize reruns when a version is empty, logging support is still unknown, or support
        // exists but no level is set.
        if (string.IsNullOrEmpty(CodeVersion) || string.IsNullOrEmpty(ScioFirmwareVersion) || _logLevelAllowed is null || (_logLevelAllowed is true && ScioLoggingLevel == 0))
        {
            await Initialize().ConfigureAwait(false);
        }

        var modelsResponse = await ApiClient.GetModels(true).ConfigureAwait(false);
        // Only the crop names are kept from the model list.
        AvailableCrops = modelsResponse.Crops.Select(m => m.CropName).ToArray();

        // Parse failures are only logged, so a bad date does not stop the update.
        await TrySetLicenseExpiration( modelsResponse.LicenseExpiredAt ).ConfigureAwait( false );

        var cropResponse = await ApiClient.GetCrop().ConfigureAwait(false);
        ActiveCrop = cropResponse.CropName;
        // The active crop's models become the constituent names used to build properties below.
        ConstituentNames = cropResponse.Models;

        // Must come after ConstituentNames is set, because RegisterScioModuleProperties iterates
        // it.
        CreateConstituentDataSources();
    }

    /// <summary>
    ///     Retrieves current statuses of scio and starts connection process if needed.
    /// </summary>
    /// <returns></returns>
    public async Task UpdateStatus()
    {
        //poll http server for connection status and update the connection property
        var status = await ApiClient.Status().ConfigureAwait(false);

        // Reconnect only when the service reports the sensor down and the module either believed
        // it was connected or a previous reconnect failed.
        if (status.ScioIsConnected != true && (IsConnected || _reconnectPending))
        {
            Logger.LogInformation("SCiO service disconnected. Attempting to reconnect.");

            var connectSuccess = await TryConnect(MaxConnectRetries, ConnectRetryInterval).ConfigureAwait(false);

            // The lost-connection error is raised on the first failure only; later failures with
            // _reconnectPending set stay silent.
            if (!connectSuccess && !_reconnectPending)
            {
                Logger.LogInformation("SCiO reconnect failed.");
                RaiseErrorOccurred(new ErrorEventArgs(Resource.ScioModule_Lost_Connection_Error));
            }

            if (!IsConnected)
            {
                _reconnectPending = true;
            }
        }
        else if (status.ScioIsConnected == true && !IsConnected)
        {
            Logger.LogInformation("SCiO service re-connected.");
        }

        // The status fetched at the start overwrites whatever TryConnect set, so a reconnect made
        // during this call shows up on the next poll.
        IsConnected = status.ScioIsConnected ?? false;

        if (IsConnected)
        {
            _reconnectPending = false;
        }

        // Temperature changes only when the status includes one; otherwise the last value stays.
        if (status.Temperature != null)
        {
            await _scioTemperatureProperty.TrySetValueAsync( status.Temperature.GetValueOrDefault() ).ConfigureAwait( false );
        }

        ScioLastDataSync = status.LastDataSync;

        // Suppression spans just the write below so the ValueReceived handler does not send the
        // service's own value back to it.
        _suppressDataSyncEnabledChanged = true;
        // A missing flag is taken as enabled.
        ScioDataSyncEnabled = status.DataSyncEnabled ?? true;
        _suppressDataSyncEnabledChanged = false;
    }

    /// <summary>
    ///     Check SCiO Server to make sure our active Crop is active.
    /// </summary>
    /// <returns></returns>
    public async Task ValidateActiveCrop()
    {
        var cropResponse = await ApiClient.GetCrop().ConfigureAwait(false);
        // Equals is case-sensitive, so a case difference counts as a mismatch and resets the crop.
        if (!cropResponse.CropName.Equals( ActiveCrop ))
        {
            Logger.LogWarning("Scio Service forgot our active crop, Setting back to Local Active Crop. Local Active Crop:{0}, Service Crop: {1}", ActiveCrop, cropResponse.CropName );
            var setCropResponse = await ApiClient.SetCrop( ActiveCrop).ConfigureAwait( false );
            // A failed reset is only logged; nothing is thrown.
            if (!setCropResponse.CropName.Equals( ActiveCrop ))
            {
                Logger.LogError("Active Crop '{0}' failed to set. Current Service Crop '{1}'", ActiveCrop, setCropResponse.CropName );
            }
        }
    }

    /// <summary>
    ///     Reads constituent results from scan responses and sets overall SCiO scan properties accordingly.
    /// </summary>
    /// <param name="response"></param>
    /// <param name="grainGageId"></param>
    /// <returns></returns>
    private async Task StoreScanData(ScanResponse response, string grainGageId)
    {
        // Scan metadata is written first so StoreSubCycleData at the end records it with the
        // constituents.
        await _cropNameDeviceProperty.TrySetValueAsync( response.CropName ).ConfigureAwait( false );

        await _plotIdDeviceProperty.TrySetValueAsync( response.PlotId ).ConfigureAwait( false );

        await _scanIdDeviceProperty.TrySetValueAsync( response.ScanId ).ConfigureAwait( false );

        await _scioScanResultErrorMsgProperty.TrySetValueAsync( response.Errors ).ConfigureAwait( false );

        await _scioGrainGageDsp.TrySetValueAsync( grainGageId ).ConfigureAwait( false );

        if (response.Temperature != null)
        {
            await _scioTemperatureProperty.TrySetValueAsync( response.Temperature.Value ).ConfigureAwait( false );
        }
        else
        {
            Logger.LogDebug("Temperature not provided in SCiO scan response");
            await _scioTemperatureProperty.TrySetValueAsync(null).ConfigureAwait(false);
        }

        // Tracks which properties got a value so the rest can be zeroed below.
        var updatedConstituentPropertyList = new List<DeviceProperty>();

        foreach (var result in response.Results)
        {
            var constituentProperty = FindMatchingConstituentProperty(result.Key);

            if (constituentProperty == null)
            {
                Logger.LogError("Constituent data source property {0} did not exist but was returned from scan.", result.Key );
                // A new property created here also joins the tracked list and the averaging
                // aggregation.
                constituentProperty = CreateConstituentDataSource(result.Key);
            }

            // A null value is skipped, so that property is not marked updated and the loop below
            // sets it to 0.
            if (result.Value is null)
            {
                Logger.LogWarning("{0} was NULL",  result.Key );
                continue;
            }

            Logger.LogInformation("Received constituent {0} value: {1}.", result.Key, result.Value );
            // Example: "Protein" at 12.3 with an offset of 0.5 under key "protein" stores 12.8;
            // during calibration 12.3 is stored.
            var constituentValue = ApplyConstituentOffset(result.Key, result.Value.Value);
            Logger.LogInformation("Constituent value is {0} after offset.", constituentValue );

            await constituentProperty.TrySetValueAsync( constituentValue ).ConfigureAwait( false );
            updatedConstituentPropertyList.Add( constituentProperty );
        }

        // handle properties that we don't have values for
        var constituentPropertiesWithoutResults = new StringBuilder();
        // Each tracked property without a value in this scan, the Moisture property included when
        // tracked, is set to 0 and named in the warning.
        foreach (var constituentProperty in _constituentDataSourceProperties)
        {
            if (updatedConstituentPropertyList.Contains( constituentProperty ))
            {
                continue;
            }

            Logger.LogWarning("SCiO scan did not provide a result for {0}", constituentProperty.Name );
            // Each name is prefixed with ", ", so two missing names A and B give ", A, B".
            constituentPropertiesWithoutResults.Append($", {constituentProperty.DisplayName}");
            await constituentProperty.SetValueAsync( 0 ).ConfigureAwait( false );
        }

        if (constituentPropertiesWithoutResults.Length > 0)
        {
            RaiseWarningOccurred( new WarningEventArgs( Resource.ScioModule_SCiO_Scan_no_valid_data_Message 
                                                        + Environment.NewLine
                                                        + constituentPropertiesWithoutResults +
                                                        Environment.NewLine +
                                                        Resource.ScioModule_StoreScanData_Reason_  + response.Errors
                , Resource.ScioModule_SCiO_Scan_Result_ErrorMsg));

            // Only when the service's error text mentions "outlier" (any case) are the missing
            // names appended to it.
            if (_scioScanResultErrorMsgProperty.Value?.ToString().ToLower().Contains("outlier") == true)
            {
                await _scioScanResultErrorMsgProperty.TrySetValueAsync( _scioScanResultErrorMsgProperty.Value + constituentPropertiesWithoutResults.ToString() ).ConfigureAwait( false );
            }
        }

        // Runs for every stored scan, including ones with missing values.
        StoreSubCycleData();
    }

    /// <summary>
    ///     We need to make sure we offset our values by any constituent calibration values.
    /// </summary>
    /// <returns></returns>
    private double ApplyConstituentOffset(string constituent, double value)
    {
        // Dont Adjust when calibrating
        switch (_h3.Commands.Calibration.CalibrationState)
        {
            // Both in-progress calibration states return the raw value; every other state falls
            // through to the offset lookup.
            case CalibrationCommands.State.Busy:
                return value;

            case CalibrationCommands.State.AwaitingSample:
                return value;
        }

        var constituentOffsets = _h3.Commands.MoistureCurve.ConstituentOffsets;
        // Offsets are looked up by the lowercase name, e.g. "Protein" becomes "protein".
        var constituentNormalized = constituent.ToLowerInvariant();
        if (!constituentOffsets.TryGetValue( constituentNormalized, out var offset ))
        {
            // No entry for the constituent leaves the value unchanged.
            return value;
        }

        return value + offset;
    }

    /// <summary>
    ///     Creates constituent data source properties.
    /// </summary>
    /// <param name="constituent">Name of constituent.</param>
    private DeviceProperty CreateConstituentDataSource(string constituent)
    {
        //default to percent in case we dont get a result
        var normalizedName = constituent;
        // Only the display name is capitalized; "protein" is registered under "protein" and shown
        // as "Protein". An empty name throws at this index.
        if (char.IsLower( constituent[0] ))
        {
            normalizedName = char.ToUpperInvariant( constituent[0] ) + constituent.Substring( 1 );
        }

        var validator = new DecimalPropertyValueValidator( float.MinValue, float.MaxValue, 4 );
        var formatter = new DecimalValueFormatter( 5, 4 );

        var units = new DevicePropertyUnits( Unit.Percent, Unit.Percent, Unit.Percent );

        DeviceProperty constituentDataSource;
        try
        {
            // Registration, list entry and averaging in the aggregator happen together; if
            // registration throws ArgumentException, neither of the other two happens.
            constituentDataSource = RegisterDetachedProperty<double>( constituent, new DevicePropertyMetadata( normalizedName ), new DevicePropertyValueMetadata( validator, formatter, units ) ).AsDataSource();
            _constituentDataSourceProperties.Add( constituentDataSource );
            _h3.GrainMeasurementAggregator.AddAggregatedProperty( constituentDataSource, AggregationMode.Average );
        }
        catch (ArgumentException ex)
        {
            Logger.LogError("Unable to Add Detached Property '{0}' ex:{1}", constituent, ex.Message);
            // Falls back to the property already registered under that name, which is not added to
            // the tracked list here.
            constituentDataSource = GetProperty( constituent );
        }

        return constituentDataSource;
    }

    /// <summary>
    ///     Creates or updates constituent data source properties with new values.
    /// </summary>
    /// <remarks>
    ///     Not all constituents are present in a response, so we want to remove
    ///     any properties that didn't get returned, and re-evaluate any that are
    ///     present.
    /// </remarks>
    private void CreateConstituentDataSources()
    {
        // The device's Moisture property is skipped, so only properties this module created are
        // unregistered and removed.
        foreach (var property in _constituentDataSourceProperties.Where(p => p != _h3.Moisture))
        {
            UnregisterDataSource(property);
            UnregisterProperty(property);
            _h3.GrainMeasurementAggregator.RemoveAggregatedProperty(property);
        }

        // Cleared before UnRegisterScioModuleProperties, so that method's constituent loop has
        // nothing to remove here.
        _constituentDataSourceProperties.Clear();
        UnRegisterScioModuleProperties();
        // Re-applies the fixed roles and builds fresh constituent properties from
        // ConstituentNames.
        RegisterScioModuleProperties();
        // Set after the rebuild because UnRegisterScioModuleProperties sets it to false.
        IsConnected = true;
    }

    /// <summary>
    ///     Finds a property that matches a constituent name.  The | char can be used to specify multiple matching constituents which might be returned for different crops.
    /// </summary>
    /// <param name="constituentName"></param>
    /// <returns></returns>
    private DeviceProperty FindMatchingConstituentProperty(string constituentName)
    {
        if (constituentName == null)
        {
            return null;
        }

        // Order: exact name ignoring case, then a property whose lowercased name contains the
        // given name, then the device Moisture property for any name containing "moisture", else
        // null with a warning; e.g. "protein" matches a property named "crudeprotein" at the
        // second step.
        return _constituentDataSourceProperties.FirstOrDefault( p => p.Name.Equals( constituentName, StringComparison.OrdinalIgnoreCase ) ) ??
               _constituentDataSourceProperties.FirstOrDefault( p => p.Name.ToLowerInvariant().Contains( constituentName ) ) ??
               (constituentName.ToLowerInvariant().Contains( "moisture" ) ? _h3.Moisture : LogMatchNotFound( constituentName ));

        DeviceProperty LogMatchNotFound(string name)
        {
            Logger.LogWarning("could not find existing constiutent property matching {0}", name);
            return null;
        }
    }

    /// <summary>
    /// Falls back to the machine name when the DSP module has no info or serial number.
    /// </summary>
    private string GetGrainGageId() => _h3.DspModule.ModuleInfo?.SerialNumber ?? Environment.MachineName;

    /// <summary>
    ///     Polls <see cref="ScioModule" /> for current state.
    /// </summary>
    private async Task PollDiagnostics(CancellationToken token)
    {
        Logger.LogDebug("Starting SCiO diagnostic poller");

        // Runs until cancelled; cancelling during the delay lands in the catch, which logs and
        // marks disconnected before the while test ends the loop.
        while (!token.IsCancellationRequested)
        {
            try
            {
                await UpdateStatus().ConfigureAwait( false );
                await Task.Delay( IsConnectedPollInterval, token ).ConfigureAwait( false );
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to poll SCiO connection status in diagnostics");
                IsConnected = false;
            }
        }

        Logger.LogDebug("Exiting SCiO diagnostic poller");
    }

    /// <summary>
    ///     Register  with <see cref="VCGDevice" />.
    /// </summary>
    private void RegisterProperties()
    {
        Logger.LogDebug("Registering Scio properties");

        // Lambda-registered properties report the module's own members, so IsConnected and
        // Temperature feed the diagnostics directly.
        _scioConnectedProperty = RegisterProperty(() => IsConnected, new DevicePropertyMetadata(Resource.ScioModule_SCiO_Connected), new DevicePropertyValueMetadata(new YesNoBooleanFormatter()))
            .AsDiagnostic(this, ReservedPropertyGroupings.MoistureCategory);

        _scioTemperatureProperty = RegisterProperty(() => Temperature,
                new DevicePropertyMetadata(Resource.ScioModule_SCiO_Temperature),
                new DevicePropertyValueMetadata(new DecimalPropertyValueValidator(float.MinValue, float.MaxValue, 2), new DecimalValueFormatter(2, 1), new DevicePropertyUnits(Unit.Celsius, Unit.Celsius, Unit.Fahrenheit)))
            .AsDiagnostic(this, ReservedPropertyGroupings.MoistureCategory);

        _scioLoggingLevelProperty = RegisterProperty(() => ScioLoggingLevel,
                new DevicePropertyMetadata(Resource.ScioModule_SCiO_Logging_Level, true),
                new DevicePropertyValueMetadata(
                    new EnumValidator<ServerLogLevel>(ServerLogLevel.Unknown),
                    new EnumPickListValueFormatter<ServerLogLevel>(l => l.ToString(), l => l != ServerLogLevel.Unknown)))
            .AsSetting(VCGPropertyGroups.SystemSettings)
            .AsInfo(ReservedPropertyGroupings.SensorInfo)
            .AsDiagnostic(ReservedPropertyGroupings.MoistureCategory);
        // Logging-level changes are passed on to the service by
        // ScioLoggingLevelPropertyOnValueReceived.
        _scioLoggingLevelProperty.ValueReceived += ScioLoggingLevelPropertyOnValueReceived;

        _scioCodeVersionProperty = RegisterDetachedProperty<string>("ScioCodeVersion", new DevicePropertyMetadata(Resource.ScioModule_SCiO_Code_Version))
            .AsDiagnostic(ReservedPropertyGroupings.MoistureCategory)
            .AsInfo(ReservedPropertyGroupings.SensorInfo);

        _scioFirmwareVersionProperty = RegisterDetachedProperty<string>("ScioFirmwareVersion", new DevicePropertyMetadata(Resource.ScioModule_SCiO_Firmware_Version))
            .AsDiagnostic(ReservedPropertyGroupings.MoistureCategory)
            .AsInfo(ReservedPropertyGroupings.SensorInfo);

        _scioLicenseExpirationDateProperty = RegisterDetachedProperty<string>("ScioExpirationDate", new DevicePropertyMetadata(Resource.ScioModule_SCiO_License_Expiration_Date))
            .AsDiagnostic(ReservedPropertyGroupings.MoistureCategory)
            .AsInfo(ReservedPropertyGroupings.SensorInfo);

        _scioLastDataSyncProperty = RegisterDetachedProperty<string>("ScioLastDataSync", new DevicePropertyMetadata(Resource.ScioModule_SCiO_Last_Data_Sync))
            .AsDiagnostic(ReservedPropertyGroupings.MoistureCategory)
            .AsInfo(ReservedPropertyGroupings.SensorInfo);

        // Diagnostics order: connected 0, temperature 1, license 2, last sync 3, code version 4,
        // firmware 5.
        var uiSortOrder = 0;
        _scioConnectedProperty.SortOrder = uiSortOrder;
        _scioTemperatureProperty.SortOrder = ++uiSortOrder;
        _scioLicenseExpirationDateProperty.SortOrder = ++uiSortOrder;
        _scioLastDataSyncProperty.SortOrder = ++uiSortOrder;
        _scioCodeVersionProperty.SortOrder = ++uiSortOrder;
        _scioFirmwareVersionProperty.SortOrder = ++uiSortOrder;

        _cropNameDeviceProperty = RegisterDetachedProperty<string>("ScioCropName", new DevicePropertyMetadata(Resource.ScioModule_SCiO_Crop_Name));
        _plotIdDeviceProperty = RegisterDetachedProperty<string>("ScioPlotId", new DevicePropertyMetadata(Resource.ScioModule_ScioModule_SCiO_Plot_Id));
        _scanIdDeviceProperty = RegisterDetachedProperty<string>("ScioScanId", new DevicePropertyMetadata(Resource.ScioModule_ScioModule_SCiO_Scan_Id));
        _scioGrainGageDsp = RegisterDetachedProperty<string>("ScioGrainGageDSP", new DevicePropertyMetadata(Resource.ScioModule_SCiO_GrainGage_DSP));

        _scioScanResultErrorMsgProperty = RegisterDetachedProperty<string>("ScioScanResultErrorMsg", new DevicePropertyMetadata(Resource.ScioModule_SCiO_Scan_Result_ErrorMsg)).AsDataSource();
        _scioScanResultErrorMsgProperty.SortOrder = 20;
        // Aggregated with AggregationMode.First, whereas constituent properties use Average.
        _h3.GrainMeasurementAggregator.AddAggregatedProperty( _scioScanResultErrorMsgProperty, AggregationMode.First );

        // One-way alias of the device's Moisture property, recorded separately in each sub-cycle.
        _scioMoistureAliasProperty = RegisterAlias<double>("ScioMoisture", new DevicePropertyMetadata(Resource.ScioModule_Scio_Moisture, true), _h3.Moisture, DevicePropertySyncMode.OneWay);

        _deviceIdDeviceProperty = RegisterProperty(() => DeviceId, new DevicePropertyMetadata(Resource.ScioModule_SCiO_Sensor_Device_ID), new DevicePropertyValueMetadata())
            .AsInfo(this, ReservedPropertyGroupings.SensorInfo);

        // Registered here without a group; RegisterScioModuleProperties later marks it as a system
        // setting.
        _scioDataSyncEnabledProperty = RegisterProperty<bool>("ScioDataSyncEnabled", new DevicePropertyMetadata(Resources.ScioEnableDataSyncSettingName, Resources.ScioEnableDataSyncSettingDescription));
        _scioDataSyncEnabledProperty.ValueReceived += ScioDataSyncEnabledPropertyOnValueReceived;

        Logger.LogDebug("Finish Registering Scio properties");
    }

    private void RegisterScioModuleProperties()
    {
        // Re-applies the roles that UnRegisterScioModuleProperties removes; every UpdateModelInfo
        // reaches this through CreateConstituentDataSources.
        _scioScanResultErrorMsgProperty.AsDataSource();
        _h3.GrainMeasurementAggregator.AddAggregatedProperty( _scioScanResultErrorMsgProperty, AggregationMode.First );


        _scioConnectedProperty.AsDiagnostic(this, ReservedPropertyGroupings.MoistureCategory);
        _scioTemperatureProperty.AsDiagnostic(this, ReservedPropertyGroupings.MoistureCategory);
        _scioCodeVersionProperty.AsDiagnostic(this, ReservedPropertyGroupings.MoistureCategory);
        _scioLicenseExpirationDateProperty.AsDiagnostic(this, ReservedPropertyGroupings.MoistureCategory);
        _scioFirmwareVersionProperty.AsDiagnostic(this, ReservedPropertyGroupings.MoistureCategory);
        _scioLastDataSyncProperty.AsDiagnostic(this, ReservedPropertyGroupings.MoistureCategory);

        _scioDataSyncEnabledProperty.AsSetting(VCGPropertyGroups.SystemSettings);

        // Only the first constituent containing "moisture" maps to the device's Moisture property;
        // any later one gets its own property.
        bool moistureIncluded = false;
        //Create constituent properties.
        foreach (var constituent in ConstituentNames)
        {
            if (constituent.ToLowerInvariant().Contains("moisture") && !moistureIncluded )
            {
                // Scan metadata, the alias and temperature become Moisture dependencies only when
                // a moisture constituent exists.
                _cropNameDeviceProperty.AsDependency( _h3.Moisture );
                _plotIdDeviceProperty.AsDependency( _h3.Moisture );
                _scanIdDeviceProperty.AsDependency( _h3.Moisture );
                _scioGrainGageDsp.AsDependency( _h3.Moisture );
                _scioScanResultErrorMsgProperty.AsDependency( _h3.Moisture );
                _scioMoistureAliasProperty.AsDependency( _h3.Moisture );
                _scioTemperatureProperty.AsDependency( _h3.Moisture );
                // Tracked like any constituent, so scans write, zero and record the Moisture
                // property too.
                _constituentDataSourceProperties.Add( _h3.Moisture );
                moistureIncluded = true;
            }
            else
            {
                CreateConstituentDataSource(constituent);
            }
        }
    }

    /// <summary>
    ///     Resets the SCiO scan results.
    /// </summary>
    /// <param name="error">Optional error tied to scan.</param>
    /// <returns></returns>
    private async Task ResetScioScanData(string error)
    {
        Logger.LogWarning( "Resetting SCiO data sources after scan error: {0}", error );

        foreach (var sourceProperty in _constituentDataSourceProperties)
        {
            // Every tracked property, Moisture included when present, is set to 0.
            await sourceProperty.TrySetValueAsync( 0, true ).ConfigureAwait( false );
        }

        await _scioScanResultErrorMsgProperty.TrySetValueAsync( error, true ).ConfigureAwait( false );

        // Records the zeroed values so the failed scan still appears in the sub-cycle data.
        StoreSubCycleData();
    }

    /// <summary>
    /// async void event handler; the service call runs through e.HandleAsync.
    /// </summary>
    private async void ScioDataSyncEnabledPropertyOnValueReceived(object sender, DevicePropertyValueReceivedEventArgs e)
    {
        if (_suppressDataSyncEnabledChanged)
        {
            return;
        }

        // Sends the current property value, read through ScioDataSyncEnabled, to the service.
        await e.HandleAsync(async () => { await SetDataSyncEnabled( ScioDataSyncEnabled ).ConfigureAwait( false ); } ).ConfigureAwait( false );
    }

    private void StoreSubCycleData()
    {
        // Computed once and passed with every value recorded for this sub-cycle.
        var minWeightReached = _h3.GrainMeasurementAggregator.WasCycleMinimumWeightMet( _h3.CurrentObserver, _h3.CurrentCycle );

        Logger.LogInformation("Setting SCiO sub-cycle {0} data with moisture {1}{2} CycleMinWeightMet:{3}", _h3.CurrentSubCycle, _h3.Moisture.DisplayValue, _h3.Moisture.DisplayUnits, minWeightReached);

        // Tracked constituents are recorded first, then the alias, crop, plot, scan ID, DSP ID,
        // error message and temperature, all for the current sub-cycle and observer.
        foreach (var constituentProperty in _constituentDataSourceProperties)
        {
            _h3.GrainMeasurementAggregator.AddSubCycleData( constituentProperty, _h3.CurrentSubCycle, _h3.CurrentObserver, constituentProperty.Value, _h3.IsFlush, minWeightReached );
        }

        _h3.GrainMeasurementAggregator.AddSubCycleData( _scioMoistureAliasProperty, _h3.CurrentSubCycle, _h3.CurrentObserver, _scioMoistureAliasProperty.Value, _h3.IsFlush, minWeightReached );

        _h3.GrainMeasurementAggregator.AddSubCycleData( _cropNameDeviceProperty, _h3.CurrentSubCycle, _h3.CurrentObserver, _cropNameDeviceProperty.Value, _h3.IsFlush, minWeightReached );
        _h3.GrainMeasurementAggregator.AddSubCycleData( _plotIdDeviceProperty, _h3.CurrentSubCycle, _h3.CurrentObserver, _plotIdDeviceProperty.Value, _h3.IsFlush, minWeightReached );
        _h3.GrainMeasurementAggregator.AddSubCycleData( _scanIdDeviceProperty, _h3.CurrentSubCycle, _h3.CurrentObserver, _scanIdDeviceProperty.Value, _h3.IsFlush, minWeightReached );
        _h3.GrainMeasurementAggregator.AddSubCycleData( _scioGrainGageDsp, _h3.CurrentSubCycle, _h3.CurrentObserver, _scioGrainGageDsp.Value, _h3.IsFlush, minWeightReached );
        _h3.GrainMeasurementAggregator.AddSubCycleData( _scioScanResultErrorMsgProperty, _h3.CurrentSubCycle, _h3.CurrentObserver, _scioScanResultErrorMsgProperty.Value, _h3.IsFlush, minWeightReached );
        _h3.GrainMeasurementAggregator.AddSubCycleData( _scioTemperatureProperty, _h3.CurrentSubCycle, _h3.CurrentObserver, _scioTemperatureProperty.Value, _h3.IsFlush, minWeightReached );
    }

    private async void ScioLoggingLevelPropertyOnValueReceived(object sender, DevicePropertyValueReceivedEventArgs e)
    {
        // A value that is not a ServerLogLevel, or is Unknown, becomes Info; the override is kept
        // even when the service cannot take it.
        _overrideLogLevel = e.Value is ServerLogLevel l && l != ServerLogLevel.Unknown ? (ServerLogLevel)e.Value : ServerLogLevel.Info;
        // Sent to the service only when Initialize found that logging levels are supported.
        if (_logLevelAllowed is true)
        {
            await e.HandleAsync(async () => await SetLogLevel( _overrideLogLevel ) ).ConfigureAwait( false );
        }
    }

    private async Task<SetLogLevelResponse> SetLogLevel(ServerLogLevel logLevel)
    {
        Logger.LogInformation("Setting Application's Log-level to {0}", logLevel);
        var setLogLevelResponse = await ApiClient.SetLogLevel( logLevel ).ConfigureAwait( false );

        return setLogLevelResponse;
    }

    /// <summary>
    ///     Populates the <see cref="LicenseExpiration" /> or logs a warning if it can't be parsed.
    /// </summary>
    /// <param name="licenseExpiredAt"></param>
    /// <returns></returns>
    private async Task TrySetLicenseExpiration(string licenseExpiredAt)
    {
        // Only an exact four-digit year, two-digit month and two-digit day string parses, as local
        // midnight; null or any other form is logged and keeps the previous value.
        if (DateTime.TryParseExact(licenseExpiredAt, "yyyy-MM-dd", null, DateTimeStyles.AssumeLocal, out var expirationDateTime))
        {
            LicenseExpiration = expirationDateTime;

            // Stored as a short date in the current culture, so its text depends on the locale.
            await _scioLicenseExpirationDateProperty.TrySetValueAsync( LicenseExpiration.ToString( "d", CultureInfo.CurrentCulture ), false
                #pragma warning disable PP1022 // Publish property value changes if there is external interest
                , true ).ConfigureAwait( false ); 
                #pragma warning restore PP1022
        }
        else
        {
            Logger.LogWarning("Received unexpected license expiration date: \"{0}\".", licenseExpiredAt);
        }
    }
}
