/*
 * Watches WMI on Windows for instance operations on Win32_USBControllerDevice and raises
 * DeviceChanged for FTDI devices. The constructor builds the query, hooks the handler and, unless
 * told otherwise, starts the watcher; Start and Stop toggle it later. Each event resolves the
 * dependent device: a manufacturer containing ftdi raises one event, while a ManagementException
 * during that lookup is logged as a disconnect. Dispose unhooks the handler before disposing the
 * watcher.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Management;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices;

[SupportedOSPlatform("windows")]
public class ManagedDeviceChangeNotifier : IManagedDeviceChangeNotifier
{
    private readonly ManagementEventWatcher _eventWatcher;
    private readonly ILogger _logger;

    public ManagedDeviceChangeNotifier(ILogger<ManagedDeviceChangeNotifier> logger) : this(true, logger)
    {
    }

    public ManagedDeviceChangeNotifier(bool startWatching, ILogger<ManagedDeviceChangeNotifier> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // __InstanceOperationEvent matches creation, deletion and modification, and WithinInterval
        // has WMI poll for them every 0.5 seconds.
        var query = new WqlEventQuery("__InstanceOperationEvent", "TargetInstance ISA 'Win32_USBControllerDevice' ") {
          WithinInterval = TimeSpan.FromSeconds(0.5)
        };
        _eventWatcher = new ManagementEventWatcher(query);
        _eventWatcher.EventArrived += WhenEventArrives;
        if (startWatching)
        {
            Start();
        }
    }

    public event EventHandler<DeviceChangedEventArgs> DeviceChanged;

    public void Stop()
    {
        _logger.LogDebug("Stopping Device Change listener");
        _eventWatcher.Stop();
    }

    public void Start()
    {
        //set the thread to invariant culture when starting the watcher, as we have to parse a non localized date
        var cultureInfo = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        _logger.LogDebug("Starting Device Change listener\\n{Query}", _eventWatcher.Query.QueryString);
        _eventWatcher.Start();
        Thread.CurrentThread.CurrentCulture = cultureInfo;
    }

    public void Dispose()
    {
        _eventWatcher.EventArrived -= WhenEventArrives;
        _eventWatcher.Dispose();
    }

    protected virtual void RaiseDeviceChanged(DeviceChangedEventArgs e)
    {
        // Nothing is raised when no subscriber is attached, and subclasses may override this to
        // intercept events.
        DeviceChanged?.Invoke(this, e);
    }

    [Localizable(false)]
    private void WhenEventArrives(object sender, EventArrivedEventArgs e)
    {
        // get the USBControllerDevice that was added or removed (just the path)
        if (e.NewEvent["TargetInstance"] is ManagementBaseObject device)
        {
            // get the DeviceID of USBControllerDevice (actual device details)
            using var disk = new ManagementObject(device["Dependent"].ToString());
            try
            {
                // The pattern binds manufacturer only when the property is non-null; devices from
                // any other manufacturer are ignored without logging.
                if (disk.GetPropertyValue("Manufacturer")?.ToString() is { } manufacturer && !string.IsNullOrEmpty(manufacturer) && manufacturer.ContainsIgnoreCase("ftdi"))
                {
                    RaiseDeviceChanged(new DeviceChangedEventArgs(true, false, disk));
                }
            }
            catch (ManagementException ex)
            {
                // A ManagementException here means the device object can no longer be queried, so
                // it is treated as gone; only paths containing ftdi raise the second event form.
                _logger.LogInformation(ex, "Device disconnected: {Device}", disk.Path);

                if (disk.Path.Path.ContainsIgnoreCase("ftdi"))
                {
                    RaiseDeviceChanged(new DeviceChangedEventArgs(false, true, disk));
                }
            }
        }
    }
}
