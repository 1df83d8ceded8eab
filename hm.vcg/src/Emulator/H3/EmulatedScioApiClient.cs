/*
 * Stands in for the Scio scanner client by answering calls from in-memory state with fixed or
 * random values. The constructor registers four crops with constituent ranges and selects one as
 * active; SetCrop changes it, and Scan, GetCrop and GetModels read it. DataSync stores a flag that
 * Status reports. Scan, Connect and SelfTest wait about a second before answering; the other calls
 * return completed tasks.
 */
using ELBELIA.Devices.Scio;
using ELBELIA.Devices.Scio.Api;

namespace ELBELIA.Devices.VCG.Emulator.H3;

public class EmulatedScioApiClient : IScioApiClient

{
    /// <summary>
    /// Device id reported by Connect, IsConnected and Status.
    /// </summary>
    private const string DeviceId = "SCIOEMU";
    private string _activeCrop = null;

    /// <summary>
    /// Maps a crop name to the constituents Scan generates values for. The map is filled once by
    /// the constructor.
    /// </summary>
    private readonly Dictionary<string, Constituent[]> _crops = new();

    private bool _dataSyncEnabled = true;

    private ServerLogLevel _logLevel = ServerLogLevel.Info;

    /// <summary>
    /// Crops must be registered before the active crop is chosen from the first key enumerated.
    /// </summary>
    public EmulatedScioApiClient()
    {
        RegisterEmulatedCrops();
        _activeCrop = _crops.Keys.FirstOrDefault() ?? string.Empty;
    }

    public async Task<ScanResponse> Scan(string plotId, string[] plotIdFields, double? latitude, double? longitude,
        string grainGageId)
    {
        await Task.Delay(1000);

        var rng = new Random();
        // Each value is uniform in [LowValue, HighValue). For moisture, 8 to 12, a NextDouble of
        // 0.25 gives 0.25 * 4 + 8 = 9.
        var values = _crops[_activeCrop].ToDictionary(c => c.Name,
            c => (double?)(rng.NextDouble() * (c.HighValue - c.LowValue) + c.LowValue));

        // ScanId is a random non-negative int rendered as text. Temperature is fixed at 20.
        return new ScanResponse
        {
            CropName = _activeCrop,
            PlotId = plotId,
            ScanId = rng.Next().ToString(),
            Results = values,
            Temperature = 20D
        };
    }

    public async Task<ConnectResponse> Connect()
    {
        await Task.Delay(1000);

        return new ConnectResponse
        {
            DeviceId = DeviceId,
            ScioIsConnected = true,
            Temperature = 20D
        };
    }

    /// <summary>
    /// Stores the flag that Status later reports as DataSyncEnabled.
    /// </summary>
    public Task<DataSyncResponse> DataSync(bool enable)
    {
        _dataSyncEnabled = enable;

        return Task.FromResult(new DataSyncResponse
        {
            Enabled = enable,
            TaskName = "ScioCloudSync"
        });
    }

    public Task<ExportScanResponse> ExportScans()
    {
        return Task.FromResult(new ExportScanResponse
        {
            ZipPath = @"C:\Some\Fake\Path.zip"
        });
    }

    public Task<IsConnectedResponse> IsConnected()
    {
        return Task.FromResult(new IsConnectedResponse
        {
            DeviceId = DeviceId,
            ScioIsConnected = true,
            Port = string.Empty
        });
    }

    public Task<StatusResponse> Status()
    {
        // LastDataSync is one minute before now, formatted with hh, a 12-hour clock.
        var response = new StatusResponse
        {
            DeviceId = DeviceId,
            ScioIsConnected = true,
            Port = string.Empty,
            Temperature = 20D,
            DataSyncEnabled = _dataSyncEnabled,
            LastDataSync = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd hh:mm:ss")
        };

        return Task.FromResult(response);
    }


    public Task<CodeVersionResponse> GetCodeVersion()
    {
        return Task.FromResult(new CodeVersionResponse()
            { Version = "v2.018.029.1" });
    }


    public Task<GetCropResponse> GetCrop()
    {
        return Task.FromResult(new GetCropResponse
        {
            CropName = _activeCrop,
            Models = _crops[_activeCrop].Select(m => m.Name).ToArray()
        });
    }

    public Task<SetCropResponse> SetCrop(string crop)
    {
        // Matches case-insensitively and keeps the registered spelling, so "corn" becomes "Corn".
        // An unknown crop throws before assignment, leaving the active crop unchanged.
        crop = _crops.Keys.FirstOrDefault(c => c.Equals(crop, StringComparison.InvariantCultureIgnoreCase));
        _activeCrop = crop ?? throw new ArgumentException($"Non-existent crop.");

        return Task.FromResult(new SetCropResponse
        {
            CropName = crop,
            Models = _crops[_activeCrop].Select(m => m.Name).ToList()
        });
    }

    public Task<SetLogLevelResponse> SetLogLevel(ServerLogLevel logLevel)
    {
        // Only Debug or Info are stored. Other levels leave the current level, which the response
        // reports either way.
        if (logLevel is ServerLogLevel.Debug or ServerLogLevel.Info)
            _logLevel = logLevel;

        return Task.FromResult(new SetLogLevelResponse
        {
            ServerLogLevel = _logLevel
        });
    }

    public Task<GetModelsResponse> GetModels(bool allowCached = true)
    {
        // Lists every registered crop with its model names. LicenseExpiredAt is one year from now.
        var response = new GetModelsResponse
        {
            CurrentCrop = _activeCrop,
            Crops = _crops.Select(c => new GetModelsResponse.CropInfo
            {
                CropName = c.Key,
                Models = c.Value.Select(m => m.Name).ToArray(),
                UpdatedAt = "2022-06-22"
            }).ToArray(),
            LicenseExpiredAt = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd")
        };

        return Task.FromResult(response);
    }

    public async Task<SelfTestResponse> SelfTest()
    {
        await Task.Delay(1000);

        return new SelfTestResponse
        {
            IsValid = true
        };
    }

    public Task<SetPortResponse> SetPort(string serialPort)
    {
        return Task.FromResult(new SetPortResponse
        {
            DeviceId = "SCIOEMU",
            ScioIsConnected = true,
            Temperature = 20D
        });
    }

    private void RegisterEmulatedCrops()
    {
        // Constituent instances are shared between crops. Moisture 8 to 12 appears in all four
        // crops.
        var moisture = new Constituent("moisture", 8D, 12D);
        var oil = new Constituent("oil", 3D, 7D);
        var protein = new Constituent("protein", 10D, 15D);
        var nitrogen = new Constituent("nitrogen", 1D, 2D);

        _crops.Add("Soybean", new[] { moisture, oil, protein });
        _crops.Add("Corn", new[] { moisture });
        _crops.Add("Barley", new[] { moisture, nitrogen });
        _crops.Add("Wheat", new[] { moisture, protein });
    }

    /// <summary>
    /// Immutable name plus value range used by Scan.
    /// </summary>
    private class Constituent
    {
        public Constituent(string name, double lowValue, double highValue)
        {
            Name = name;
            LowValue = lowValue;
            HighValue = highValue;
        }

        public double HighValue { get; }

        public double LowValue { get; }

        public string Name { get; }
    }
}
