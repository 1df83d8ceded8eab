/*
 * Lists serial port names by merging up to three sources: FTDI D2XX device enumeration, a WMI
 * query for FTDI USB devices, and the wrapped provider's port names. PreferredTransport decides
 * which sources are read. Entries are grouped by COM port. Any group that a source marks as "scio"
 * is dropped. Every other group yields both its identifiers and its COM name, without duplicates,
 * sorted so that names starting with "ftdi:" come first. Off Windows, and for every GetPort call,
 * the work is handed straight to the wrapped provider.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.CAN;

using System.Runtime.Versioning;
using DorneBex.Core.IO.Ports;
using static DorneBex.Core.IO.Ports.FtdiD2xxPort;
using System.Management;

/// <inheritdoc />
public partial class VcgSerialPortProvider : INamedSerialPortProvider
{
    private readonly INamedSerialPortProvider _innerProvider;
    private readonly ILogger<VcgSerialPortProvider> _logger;

    /// <summary>
    /// Captures a "COMn" token that sits in parentheses inside a device caption, so "USB Serial
    /// Port (COM5)" yields "COM5".
    /// </summary>
    [GeneratedRegex(@".+\((COM\d+)\).*")]
    private static partial Regex ComPortNameRegex();

    /// <inheritdoc />
    public VcgSerialPortProvider(INamedSerialPortProvider innerProvider, ILogger<VcgSerialPortProvider> logger)
    {
        // Both dependencies are required, so a null argument fails at construction rather than at
        // first use.
        _innerProvider = innerProvider ?? throw new ArgumentNullException(nameof(innerProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    ISerialPort ISerialPortProvider.GetPort(bool useTraditionalEvents) =>
        ((ISerialPortProvider) _innerProvider).GetPort(useTraditionalEvents);

    /// <inheritdoc />
    public ISerialPort GetPort(string portName) => _innerProvider.GetPort(portName);

    /// <inheritdoc />
    public IEnumerable<string> GetPortNames()
    {
        // Off Windows, the wrapped provider's list is returned unchanged and PreferredTransport is
        // ignored.
        if (!OperatingSystem.IsWindows())
        {
            return ((ISerialPortProvider) _innerProvider).GetPortNames();
        }

        // The sources start out empty so that any source skipped by the transport checks adds
        // nothing to the merge below.
        IReadOnlyList<string> innerPortNames = Array.Empty<string>();
        IReadOnlyList<FtdiDeviceInfo> ftdiDeviceInfo = Array.Empty<FtdiDeviceInfo>();
        IReadOnlyList<(string portName, string identifier)> wmiData =
            Array.Empty<(string portName, string identifier)>();

        // D2XX enumeration runs only for Auto or D2xx; a failure is logged and leaves the
        // D2XX list empty so the other sources still count.
        if (PreferredTransport is CanCommunicationTransport.Auto or CanCommunicationTransport.D2xx)
        {
            if (!FtdiD2xxPort.IsFtdiD2xxAvailable)
            {
                Log.D2xxLibraryMissing(_logger);
            }
            else
            {
                try
                {
                    // The list is built inside the try block so that exceptions thrown during
                    // enumeration are caught and logged here.
                    ftdiDeviceInfo = FtdiD2xxPort.EnumerateDevices().ToList();
                    if (ftdiDeviceInfo.Count > 0)
                    {
                        Log.D2xxFtdiFound(_logger, string.Join(";", ftdiDeviceInfo));
                    }
                    else
                    {
                        Log.D2xxFtdiNotFound(_logger);
                    }
                }
                catch (Exception ex)
                {
                    Log.D2xxEnumerateFailed(_logger, ex);
                }
            }
        }

        // The system port list is read only for Auto or SerialPort, so with D2xx alone
        // only D2XX ports are returned.
        if (PreferredTransport is CanCommunicationTransport.Auto or CanCommunicationTransport.SerialPort)
        {
            // WMI failures are handled inside EnumerateFtdiPortsViaWmi. Exceptions from the
            // wrapped provider are not caught here.
            wmiData = EnumerateFtdiPortsViaWmi(_logger).ToList();
            innerPortNames = ((ISerialPortProvider) _innerProvider).GetPortNames().ToList();
        }

        // Wrapped-provider names have no device identifier, so their scio flag is null. Union
        // compares the records by value, so identical entries from different sources collapse into
        // one.
        var indexedByPort = ftdiDeviceInfo
            .Select(d => new EnumeratedPort(d.GetPortIdentifier(), $"COM{d.ComPort}", IsScio(d.SerialNumber)))
            .Union(wmiData.Select(p => new EnumeratedPort(p.portName, p.portName, IsScio(p.identifier))))
            .Union(innerPortNames.Select(p => new EnumeratedPort(p, p, null)))
            .GroupBy(p => p.ComPort);

        // A group is removed if any entry has IsScio true; null and false keep it. For example, a
        // D2XX entry for COM5 with a scio serial number removes COM5 even though the wrapped
        // provider lists it. For a wrapped-provider-only port the identifier equals the COM name,
        // and Distinct leaves one entry.
        var mergedPorts = indexedByPort
            .Where(g => g.All(p => p.IsScio != true))
            .SelectMany(g => g.Select(p => p.Identifier).Union(g.Select(p => p.ComPort)))
            .Distinct()
            .ToList();

        // PortComparer orders the list. Plain COM names compare ordinally, so "COM10" sorts before
        // "COM2".
        mergedPorts.Sort(new PortComparer());
        return mergedPorts;
    }

    /// <summary>
    /// The preferred transport protocol to use when communicating with device.
    /// </summary>
    public CanCommunicationTransport PreferredTransport { get; set; }

    /// <summary>
    /// This is only reached after the OperatingSystem.IsWindows check in GetPortNames.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IEnumerable<(string portName, string identifier)> EnumerateFtdiPortsViaWmi(ILogger logger)
    {
        //https://stackoverflow.com/questions/8326259/getting-serial-port-names-from-ftdi-device
        //https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/win32-usbcontrollerdevice
        const string q = "SELECT * FROM Win32_USBControllerDevice";
        using var searcher = new ManagementObjectSearcher(q);
        try
        {
            // Each Win32_USBControllerDevice's "Dependent" property is a path to the attached
            // device, which is loaded as its own ManagementObject.
            var deviceList = searcher.Get().Cast<ManagementObject>()
                .Select(mbo => new ManagementObject(mbo["Dependent"].ToString()!))
                .Where(mo =>
                {
                    // Devices with no string Manufacturer are skipped. The remaining devices are
                    // kept when the manufacturer contains "ftdi" in any letter case.
                    if (mo["Manufacturer"] is not string manufacturer)
                    {
                        return false;
                    }

                    return !string.IsNullOrEmpty(manufacturer) &&
                           manufacturer.ToLower().Contains("ftdi");
                }).Select(mo =>
                {
                    // A caption with no parenthesised COM token becomes an empty port name, and
                    // the next Where removes it.
                    var match = ComPortNameRegex().Match(mo["Caption"].ToString() ?? string.Empty);
                    return !match.Success
                        ? (portName: "", deviceId: "")
                        : (portName: match.Groups[1].Value, deviceId: mo["DeviceID"].ToString()!);
                }).Where(d => !string.IsNullOrEmpty(d.portName))
                .ToList();
            // An empty result and a caught failure both reach the "not found" log and the empty
            // return, so a failure is logged twice.
            if (deviceList.Count > 0)
            {
                Log.WmiFtdiFound(logger, string.Join(";", deviceList));
                return deviceList;
            }
        }
        catch (Exception ex)
        {
            Log.WmiFtdiFailed(logger, ex);
        }

        Log.WmiFtdiNotFound(logger);
        return Array.Empty<(string portName, string identifier)>();
    }

    /// <summary>
    /// Case-insensitive substring test, applied to D2XX serial numbers and WMI device IDs.
    /// </summary>
    internal static bool IsScio(string identifier) => identifier.ToLowerInvariant().Contains("scio");

    /// <summary>
    /// IsScio is nullable so that entries with nothing to test stay neutral in the group filter.
    /// </summary>
    private record EnumeratedPort(string Identifier, string ComPort, bool? IsScio);

    private sealed class PortComparer : IComparer<string>
    {
        public int Compare(string? x, string? y)
        {
            if (x is null)
            {
                // Null sorts before any non-null string, and two nulls are equal.
                return y is null ? 0 : -1;
            }

            if (y is null)
            {
                return 1;
            }

            // Names starting with "ftdi:" in any case sort before all others. Names of the same
            // kind compare ordinally, ignoring case.
            var xIsIdentifier = x.StartsWith("ftdi:", StringComparison.OrdinalIgnoreCase);
            var yIsIdentifier = y.StartsWith("ftdi:", StringComparison.OrdinalIgnoreCase);
            return xIsIdentifier == yIsIdentifier
                ? string.Compare(x, y, StringComparison.OrdinalIgnoreCase)
                : xIsIdentifier
                    ? -1
                    : 1;
        }
    }

    private static partial class Log
    {
        /// <summary>
        /// Logging methods generated from these attributes. A missing library is a warning, thrown
        /// failures are errors, and found or not-found results are informational.
        /// </summary>
        [LoggerMessage(EventId = 4000, Level = LogLevel.Warning,
            Message =
                "Enumeration via FTDI D2XX could not be performed due to the library not being found")]
        public static partial void D2xxLibraryMissing(ILogger logger);

        [LoggerMessage(EventId = 4001, Level = LogLevel.Error,
            Message = "Enumerating ftdi devices via d2xx failed")]
        public static partial void D2xxEnumerateFailed(ILogger logger, Exception ex);

        [LoggerMessage(EventId = 4002, Level = LogLevel.Information, Message = "D2XX search found ports {Ports}")]
        public static partial void D2xxFtdiFound(ILogger logger, string ports);

        [LoggerMessage(EventId = 4003, Level = LogLevel.Information,
            Message = "No FTDI ports were detected via D2XX")]
        public static partial void D2xxFtdiNotFound(ILogger logger);

        [LoggerMessage(EventId = 4005, Level = LogLevel.Information, Message = "WMI FTDI search found ports {Ports}")]
        public static partial void WmiFtdiFound(ILogger logger, string ports);

        [LoggerMessage(EventId = 4006, Level = LogLevel.Error,
            Message = "WMI FTDI search failed")]
        public static partial void WmiFtdiFailed(ILogger logger, Exception ex);

        [LoggerMessage(EventId = 4007, Level = LogLevel.Information,
            Message = "No FTDI ports were detected via WMI")]
        public static partial void WmiFtdiNotFound(ILogger logger);
    }
}
