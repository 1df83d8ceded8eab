using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace DorneBex.Core.Windows.Bluetooth;

/// <summary>
/// Provides a class for discovering Bluetooth devices on Windows operating systems, with related functions
/// to start / stop discovery and notifications when a device has been discovered.
/// </summary>
public sealed class BluetoothDeviceWatcher
{
    // for detecting mac address from device id
    private static readonly Regex MacRegex = new("-(((\\w{2}):?){6})", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Keyed by device id, so a device reported twice is stored once; the handlers can run
    /// concurrently on watcher threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceInformation> _devices = new();
    private readonly ILogger _logger;
    private readonly IPermissionsService _permissionsService;
    private readonly DeviceWatcher _watcher;
    /// <summary>
    /// Replaced by each discovery run; the Stopped handler completes whichever run is current.
    /// </summary>
    private TaskCompletionSource<bool> _watchCompletion;

    /// <summary>
    /// Initializes a new instance of the <see cref="BluetoothDeviceWatcher" /> class.
    /// </summary>
    /// <param name="permissionsService">The <see cref="IPermissionsService" /> instance.</param>
    /// <param name="logger">The <see cref="ILogger" />.</param>
    /// <param name="deviceFilter">
    /// The filter to determine if the device is added to <see cref="DiscoveredDevices" />.
    /// </param>
    public BluetoothDeviceWatcher(IPermissionsService permissionsService, ILogger<BluetoothDeviceWatcher> logger, Func<DeviceInformation, Task<bool>> deviceFilter)
    {
        _permissionsService = permissionsService ?? throw new ArgumentNullException(nameof(permissionsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Watches association endpoints that match the Bluetooth filter only; the watcher is
        // created once and reused for every discovery run.
        _watcher = DeviceInformation.CreateWatcher(GetBluetoothDevicesFilter(), null, DeviceInformationKind.AssociationEndpoint);
        _watcher.Added += async (_, addedDevice) =>
        {
            if (await deviceFilter(addedDevice))
            {
                // GetOrAdd keeps the first entry seen for an id, so a repeated Added event neither
                // replaces the stored device nor throws, although Detected is still raised again.
                _devices.GetOrAdd(addedDevice.Id, addedDevice);
                Detected?.Invoke(this, addedDevice);
            }
        };
        // Removal does not consult the filter; a removed id that was stored is dropped and reported.
        _watcher.Removed += (_, updatedDevice) =>
        {
            // The stored record is reported, since a removed device can no longer be fetched by id.
            if (_devices.TryRemove(updatedDevice.Id, out var removedDevice))
            {
                Removed?.Invoke(this, removedDevice);
            }
        };
        _watcher.Updated += async (_, updatedDevice) =>
        {
            // The update carries only changed properties, so the full record is fetched again
            // before filtering and storing it.
            var device = await DeviceInformation.CreateFromIdAsync(updatedDevice.Id);
            if (await deviceFilter(device))
            {
                // The indexer inserts or overwrites, so an update for a device that was never
                // added (or was filtered out earlier) now adds it.
                _devices[device.Id] = device;
                Updated?.Invoke(this, device);
            }
        };
        // One enumeration pass is treated as the end of discovery: once existing devices are
        // listed the watcher stops, so later arrivals are not watched.
        _watcher.EnumerationCompleted += (_, _) => Stop();
        _watcher.Stopped += (_, _) =>
        {
            // TrySetResult is used because Stopped can follow a run that was already cancelled or
            // completed.
            _watchCompletion?.TrySetResult(true);
            _logger.LogDebug("{type} Stopped: {count} devices found", nameof(BluetoothDeviceWatcher), DiscoveredDevices.Count);
        };
    }

    /// <summary>
    /// Gets the devices so far discovered.
    /// </summary>
    public IReadOnlyList<DeviceInformation> DiscoveredDevices => _devices.Values.ToList();

    /// <summary>
    /// Triggered when a device is detected.
    /// </summary>
    public TypedEventHandler<BluetoothDeviceWatcher, DeviceInformation> Detected;

    /// <summary>
    /// Triggered when a device is removed.
    /// </summary>
    public TypedEventHandler<BluetoothDeviceWatcher, DeviceInformation> Removed;

    /// <summary>
    /// Triggered when a device has been updated.
    /// </summary>
    public TypedEventHandler<BluetoothDeviceWatcher, DeviceInformation> Updated;

    /// <summary>
    /// Extracts the mac address from the given <see cref="DeviceInformation" />.
    /// </summary>
    /// <param name="deviceInformation">The device information object to parse.</param>
    /// <returns>Null if the id of <paramref name="deviceInformation" /> does not parse, otherwise the mac address.</returns>
    public static string GetMacAddress(DeviceInformation deviceInformation)
    {
        // Takes the first "-" followed by six two-character groups with optional colons, e.g.
        // "...-aa:bb:cc:dd:ee:ff" gives "aabbccddeeff".
        var match = MacRegex.Match(deviceInformation.Id);
        if (!match.Success)
        {
            return null;
        }

        var mac = match.Groups[1].Value;
        return mac?.Replace(":", string.Empty);
    }

    private static string GetBluetoothDevicesFilter()
    {
        return "System.Devices.DevObjectType:=5 AND System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\"";
    }

    /// <summary>
    /// Discovers Bluetooth devices.  Completes when it times out.
    /// </summary>
    /// <param name="timeout">How long to wait for value printers to be found.</param>
    /// <param name="token">The <see cref="CancellationToken" /> to watch.</param>
    public async Task DiscoverBluetoothDevicesAsync(CancellationToken token, TimeSpan timeout)
    {
        // Without allowed permission the method returns at once without starting the watcher.
        var permissionStatus = await _permissionsService.RequestBluetoothPermission().ConfigureAwait(false);
        if (permissionStatus != BluetoothPermission.Allowed)
        {
            _logger.LogTrace("No value printers were found, check Bluetooth permissions and restart app");
            return;
        }

        var completion = new TaskCompletionSource<bool>();
        // Cancelling the caller's token faults the awaited task with cancellation, which the catch
        // below swallows.
        token.Register(t => completion.TrySetCanceled((CancellationToken)t), token);
        _watchCompletion = completion;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source fires on either the caller's token or the timeout, and both paths stop
        // the watcher, which raises Stopped and completes the wait.
        using var _ = cts.Token.Register(Stop);

        try
        {
            _logger.LogInformation("Searching for devices for {seconds} second(s).", timeout.TotalSeconds);
            Start();
            cts.CancelAfter(timeout);
            await _watchCompletion.Task;
        }
        catch (OperationCanceledException)
        {
            // operation was cancelled
        }
        finally
        {
            // Runs on every exit path; Stop ignores watchers that are already stopping, stopped or
            // aborted, so calling it twice does no harm.
            Stop();
        }
    }

    private void Start()
    {
        // Each run starts from an empty list, so DiscoveredDevices reflects only the latest run.
        _devices.Clear();
        _watcher.Start();
    }

    private void Stop()
    {
        if (_watcher.Status != DeviceWatcherStatus.Stopped &&
            _watcher.Status != DeviceWatcherStatus.Stopping &&
            _watcher.Status != DeviceWatcherStatus.Aborted)
        {
            _watcher.Stop();
        }
    }
}
