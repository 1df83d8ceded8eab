/*
 * Reports Windows permission state: location is reported as granted without prompting, and
 * Bluetooth is handled by asking the first Bluetooth radio to turn on. A per-instance flag records
 * that an enable attempt was made, so later calls retry only while the radio is already on.
 */
namespace DorneBex.Core.Windows;

using Microsoft.Extensions.Logging;
using global::Windows.Devices.Bluetooth;
using global::Windows.Devices.Radios;
using global::Windows.Storage.Provider;

/// <summary>
/// Checks and requests location and Bluetooth permissions.
/// </summary>
public abstract class PermissionsService : IPermissionsService
{
    private readonly ILogger _logger;

    /// <summary>
    /// Set after the first SetStateAsync attempt; once it is true, a radio that is off is not asked
    /// to turn on again.
    /// </summary>
    private bool _triedToEnableBluetooth;

    protected PermissionsService(ILogger<PermissionsService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // Location permission

    public Task<GeoLocatorPermission> RequestLocationPermission(GeoLocatorPermission? requiredPermission, CancellationToken? cancellationToken = null)
    {
        // Both arguments are ignored.
        return Task.FromResult(GeoLocatorPermission.Always);
    }

    // Bluetooth permission
    protected abstract Task<bool> RequestPermissionToEnableBluetooth();

    public async Task<BluetoothPermission> RequestBluetoothPermission(CancellationToken? cancellationToken = null)
    {
        // Only the first radio whose Kind is Bluetooth is used; if there is none, the method goes
        // straight to the final return.
        IReadOnlyList<Radio> bluetoothRadios = await Radio.GetRadiosAsync();
        Radio? bluetoothRadio = bluetoothRadios.FirstOrDefault(radio => radio.Kind == RadioKind.Bluetooth);
        if (bluetoothRadio is not null &&
            (bluetoothRadio.State is RadioState.On || !_triedToEnableBluetooth)) {
            RadioAccessStatus state = await bluetoothRadio.SetStateAsync(RadioState.On);
            _triedToEnableBluetooth = true;
            // Every path returns Allowed, including a denied attempt, a repeat call with the radio
            // off, or no Bluetooth radio.
            if (state == RadioAccessStatus.Allowed) {
                return BluetoothPermission.Allowed;
            }
        }

        return BluetoothPermission.Allowed;
    }
}
