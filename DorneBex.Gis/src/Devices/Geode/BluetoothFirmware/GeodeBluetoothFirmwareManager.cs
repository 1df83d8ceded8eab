/*
 * Coordinates Bluetooth firmware checks and updates for one receiver. LoadAsync must run first,
 * because CheckForUpdatesAsync calls InstalledFirmware directly. CheckForUpdatesAsync fills in
 * details about the installed firmware from successive sources until some embedded image is
 * compatible, then compares versions. UpdateFirmwareAsync runs an installer with correction-source
 * polling paused and re-raises the installer's events as this manager's own.
 */
using DorneBex.Core;
using DorneBex.Gis.Devices.Geode.BluetoothFirmware.InstalledFirmware;
using DorneBex.Gis.Devices.Geode.BluetoothFirmware.Installer;
using DorneBex.Gis.Devices.Hemisphere;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices.Geode.BluetoothFirmware;

public class GeodeBluetoothFirmwareManager
{
    private readonly IGeodeHardwareInfoRetriever _geodeInfoRetriever;
    private readonly ILoggerFactory              _loggerFactory;
    private readonly HemisphereReceiver          _receiver;

    public GeodeBluetoothFirmwareManager(HemisphereReceiver receiver, ILoggerFactory loggerFactory,
        IGeodeHardwareInfoRetriever geodeInfoRetriever)
    {
        _receiver          = receiver;
        _loggerFactory     = loggerFactory;
        _geodeInfoRetriever = geodeInfoRetriever;
    }

    public IEnumerable<GeodeBluetoothFirmware> EmbeddedFirmware      { get; private set; }
    public IInstalledFirmware                  InstalledFirmware     { get; private set; }
    public GeodeBluetoothFirmware              LatestFirmware        { get; private set; }

    /// <summary>
    ///     Checks for an available update and returns whether or not this was successful.
    ///     <c>True</c> if updated firmware is available; otherwise, <c>false</c>.
    /// </summary>
    public async Task<bool> CheckForUpdatesAsync(bool tryBluetoothBridge = false)
    {
        // The first attempt uses whatever installed-firmware details LoadAsync already gathered.
        var latestFirmware = GetLatestCompatibleFirmware();
        if (latestFirmware == null)
        {
            // Each later source is queried only if the previous attempt still left no compatible
            // embedded image, and the search is repeated after each one.
            await InstalledFirmware.PopulateInfoAsync();
            latestFirmware = GetLatestCompatibleFirmware();
        }
        if (latestFirmware == null)
        {
            await InstalledFirmware.PopulateInfoViaExternalSourceAsync();
            latestFirmware = GetLatestCompatibleFirmware();
        }
        // The Bluetooth bridge source is used only when the caller opts in.
        if (latestFirmware == null && tryBluetoothBridge)
        {
            await InstalledFirmware.PopulateInfoViaBluetoothBridgeAsync();
            latestFirmware = GetLatestCompatibleFirmware();
        }
        // LatestFirmware is stored even when no update is offered, and it is null when no image is
        // compatible.
        LatestFirmware = latestFirmware;
        // An image with the same version as the installed firmware gives false; only a strictly
        // newer one gives true.
        return LatestFirmware is not null &&
               InstalledFirmware.Version < LatestFirmware.Version;
    }

    public event EventHandler       FirmwareTransferComplete;
    public event EventHandler<ProgressEventArgs> FirmwareTransferProgressChanged;
    public event EventHandler       FirmwareTransferStarted;

    private GeodeBluetoothFirmware GetLatestCompatibleFirmware()
    {
        if (EmbeddedFirmware == null)
        {
            return null;
        }

        // Where is lazy, so compatibility is tested during the loop against the current
        // InstalledFirmware, including details filled in by the latest populate call.
        var compatibleFirmware = EmbeddedFirmware.Where(firmware =>
            firmware.IsCompatibleWith(InstalledFirmware));
        GeodeBluetoothFirmware latestCompatibleFirmware = null;
        foreach (var firmware in compatibleFirmware)
        {
            // The comparison is strict, so among images with equal versions the first one
            // enumerated is kept.
            if ((latestCompatibleFirmware == null) || (latestCompatibleFirmware.Version < firmware.Version))
            {
                latestCompatibleFirmware = firmware;
            }
        }
        return latestCompatibleFirmware;
    }

    public async Task LoadAsync()
    {
        InstalledFirmware = await InstalledFirmwareInfoFactory.CreateAsync(_receiver, _geodeInfoRetriever, _loggerFactory);
        EmbeddedFirmware  = GeodeBluetoothFirmwareFileHelper.GetEmbeddedFirmware();
    }

    public async Task UpdateFirmwareAsync(GeodeBluetoothFirmware firmware)
    {
        var installer = FirmwareInstallerFactory
            .Create(_receiver, InstalledFirmware, firmware, _geodeInfoRetriever, _loggerFactory);
        // The polling state is captured before it is disabled so the finally block can restore it.
        var wasCorrectionLoopEnabled = _receiver.IsPollingCorrectionSource;
        try
        {
            // Handlers are attached before InstallAsync so the start event is not missed.
            installer.FirmwareTransferStarted += OnInstallerFirmwareTransferStarted;
            installer.FirmwareTransferProgressChanged += OnInstallerFirmwareTransferProgressChanged;
            installer.FirmwareTransferComplete += OnInstallerFirmwareTransferComplete;
            await _receiver.DisableCorrectionSourcePolling();
            await installer.InstallAsync();
        }
        finally
        {
            // Detaching in finally also happens when the install throws, so a failed installer
            // stops relaying events to this manager.
            installer.FirmwareTransferStarted -= OnInstallerFirmwareTransferStarted;
            installer.FirmwareTransferProgressChanged -= OnInstallerFirmwareTransferProgressChanged;
            installer.FirmwareTransferComplete -= OnInstallerFirmwareTransferComplete;
            if (wasCorrectionLoopEnabled)
            {
                await _receiver.EnableCorrectionSourcePolling();
            }
            else
            {
                await _receiver.DisableCorrectionSourcePolling();
            }
        }
    }

    /// <summary>
    /// Each relay re-raises the installer's event with this manager as the sender and passes the
    /// same event args through.
    /// </summary>
    private void OnInstallerFirmwareTransferStarted(object sender, EventArgs e)
    {
        FirmwareTransferStarted?.Invoke(this, e);
    }

    private void OnInstallerFirmwareTransferProgressChanged(object sender, ProgressEventArgs e)
    {
        FirmwareTransferProgressChanged?.Invoke(this, e);
    }

    private void OnInstallerFirmwareTransferComplete(object sender, EventArgs e)
    {
        FirmwareTransferComplete?.Invoke(this, e);
    }
}
