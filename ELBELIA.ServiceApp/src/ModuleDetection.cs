/*
 * Finds modules on a CAN bus by sending version and serial requests and collecting the answers per
 * sender address, building one view model for each module. DetectModulesAsync builds a one-off
 * detector whose DetectAsync reopens the port, hooks ProcessPacket and HandleCanError, writes the
 * requests and then waits in AwaitDetectionAsync. ProcessPacket fills a shared dictionary of
 * ModuleInfo records, asks each newly seen sender for a patch version, runs the callback once a
 * record is complete, and signals an auto-reset event that the wait loop listens on. Records still
 * incomplete at the end get their view model and callback afterwards, and the result is ordered by
 * address.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Text;
using ELBELIA.Devices;
using ELBELIA.ServiceApp.ViewModel;
using DorneBex.Core.IO.Ports;
using DorneBex.Core.Timers;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ServiceApp;

public static class ModuleDetection
{
    /// <summary>
    /// Each call builds a new detector, so no module records or handlers carry over between
    /// detections.
    /// </summary>
    public static Task<ModuleViewModel[]> DetectModulesAsync(
        ICanPortManager portManager,
        INamedSerialPortProvider serialPortProvider,
        Func<ModuleViewModel, Task> detectionCallback,
        ITimerProvider timerProvider,
        ILoggerFactory loggerFactory)
    {
        var detector = new ModuleDetector(portManager, serialPortProvider, timerProvider, detectionCallback, loggerFactory);
        return detector.DetectAsync();
    }

    private class ModuleDetector
    {
        private readonly Func<ModuleViewModel, Task> _detectionCallback;
        private readonly ILogger _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly DotNext.Threading.AsyncAutoResetEvent _moduleUpdatedEvent;
        private readonly ICanPortManager _portManager;
        private readonly INamedSerialPortProvider _serialPortProvider;
        private readonly ITimerProvider _timerProvider;

        private ICanPort? _can;

        /// <summary>
        /// Keyed by CAN sender address; written by the packet and error handlers and read by
        /// DetectAsync and AwaitDetectionAsync.
        /// </summary>
        private readonly ConcurrentDictionary<byte, ModuleInfo> _modules = [];

        public ModuleDetector(
            ICanPortManager portManager,
            INamedSerialPortProvider serialPortProvider,
            ITimerProvider timerProvider,
            Func<ModuleViewModel, Task> detectionCallback,
            ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _logger = _loggerFactory.CreateLogger<ModuleDetector>();
            _timerProvider = timerProvider;
            _moduleUpdatedEvent = new DotNext.Threading.AsyncAutoResetEvent(false);
            _portManager = portManager;
            _serialPortProvider = serialPortProvider ?? throw new ArgumentNullException(nameof(serialPortProvider));
            _detectionCallback = detectionCallback;
        }

        /// <summary>
        /// The timeout is in milliseconds and is measured only from the start of waiting, after the
        /// request packets have been sent.
        /// </summary>
        public async Task<ModuleViewModel[]> DetectAsync(int timeout = 3000)
        {
            try
            {
                // The current port is closed before a new handle is obtained; the using
                // declaration disposes that handle when the try block ends.
                await _portManager.ClosePort().ConfigureAwait(false);
                using PortHandle handle = await _portManager.GetPort().ConfigureAwait(false);

                _can = handle.Port;
                _can.CanDataReceived += ProcessPacket;
                _can.CanErrorReceived += HandleCanError;
                _modules.Clear();

                // Request version and serial from all
                var packets = new[]
                {
            new CanData((byte)CanOpenFixedPdoCommand.GetVersion, 1, 0, 255),
            new CanData((byte)CanOpenFixedPdoCommand.SerialRequest, 2, 0, 255, [0xFF]),
            new CanData((byte)CanOpenFixedPdoCommand.GetVersion, 1, 0, 16),
            new CanData((byte)CanOpenFixedPdoCommand.SerialRequest, 2, 0, 16, [0xFF])
        };
                // Four writes with a 250 ms pause after each take about a second; the same two
                // requests go out twice, with 255 and then 16 as the last constructor argument.
                foreach (CanData packet in packets)
                {
                    await _can.Write(packet).ConfigureAwait(false);
                    await Task.Delay(250).ConfigureAwait(false);
                }

                try
                {
                    await AwaitDetectionAsync(timeout).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A timeout is fatal only when no module answered at all; otherwise detection
                    // continues with whatever was collected.
                    if (_modules.Count == 0)
                        throw new TimeoutException("Timed out waiting for module detection");
                }

                // Handle case when a module could not be detected fully
                foreach (KeyValuePair<byte, ModuleInfo> module in _modules.Where(m => !m.Value.DetectionCallbackInvoked))
                {
                    // Reached for records that never became complete, for example one that sent a
                    // serial but no version.
                    _logger.LogDebug("Late invoking detection callback for {0:X}.", module.Value.Address);
                    module.Value.ViewModel = CreateViewModel(module.Value);
                    _detectionCallback?.Invoke(module.Value.ViewModel);
                }

                // Each record has a view model by now, set either in ProcessPacket or in the loop
                // above.
                return _modules.Values
                    .OrderBy(m => m.Address)
                    .Select(m => m.ViewModel!)
                    .ToArray();
            }
            catch (Exception x)
            {
                _logger.LogError(x, "Failed to detect modules.");
                throw;
            }
            finally
            {
                // Detaching both handlers stops later packets from updating this detector after it
                // has returned or failed.
                if (_can is not null)
                {
                    _can.CanDataReceived -= ProcessPacket;
                    _can.CanErrorReceived -= HandleCanError;
                }
                _can = null;
            }
        }

        /// <summary>
        /// Returns normally once the timeout passes, or early when at least 1000 ms have passed and
        /// every record is complete. With no modules the All check is vacuously true, but with no
        /// packets the wait is only cancelled at the timeout, so the OperationCanceledException
        /// reaches DetectAsync, which then throws TimeoutException.
        /// </summary>
        private async Task AwaitDetectionAsync(int timeout)
        {
            var timer = Stopwatch.StartNew();

            while (timer.ElapsedMilliseconds < timeout)
            {
                if (timer.ElapsedMilliseconds >= 1000 && _modules.Values.All(m => m.HasAll))
                    return;

                using var tokenSource = new CancellationTokenSource(
                    TimeSpan.FromMilliseconds(Math.Max(1, (timeout - timer.ElapsedMilliseconds))));
                await _moduleUpdatedEvent.WaitAsync(tokenSource.Token);
            }
        }

        private ModuleViewModel CreateViewModel(ModuleInfo info)
        {
            ModuleViewModel result;
            // Addresses 0x30 to 0x3F are treated as DSP modules; for example 0x35 & 0xF0 gives
            // 0x30, while 0x25 gives 0x20 and gets a plain module view model.
            if ((info.Address & 0xF0) == 0x30)
            {
                // DSP ID
                var dspIface = new DspInterface(info.Address, _portManager, _serialPortProvider, _timerProvider, _loggerFactory);
                result = new DspModuleViewModel(dspIface, _loggerFactory);
            }
            else
            {
                // Module ID
                var iface = new ModuleInterface(info.Address, _portManager, _serialPortProvider, _timerProvider, _loggerFactory);
                result = new ModuleViewModel(iface, _loggerFactory);
            }

            result.AddressConflict = info.AddressConflict;
            result.InBootLoader = info.InBootLoader;
            // A patch version becomes the build number, so firmware 7.2 with patch 5 gives 7.2.5;
            // without a patch the two-part version is used as it is.
            result.FirmwareVersion = info.FirmwareVersion is not null && info.PatchVersion != null
                ? new Version(info.FirmwareVersion.Major, info.FirmwareVersion.Minor, info.PatchVersion.Value)
                : info.FirmwareVersion;
            result.Serial = info.SerialNumber;
            return result;
        }

        /// <summary>
        /// Returns the record for the address, inserting a new one when none exists.
        /// </summary>
        private ModuleInfo GetOrCreateModuleInfo(byte address)
        {
            if (!_modules.TryGetValue(address, out ModuleInfo? info))
            {
                var newInfo = new ModuleInfo(address);
                _modules.AddOrUpdate(address, _ => newInfo, (_, _) => newInfo);
                return newInfo;
            }

            return info;
        }

        private void HandleCanError(object? sender, CanErrorReceivedEventArgs e)
        {
            // An address conflict is recognised only from an InvalidPacket error whose exception
            // message contains this text; the conflicting address is taken from e.Sender.
            if (e.Error == CanError.InvalidPacket && e.Exception.Message.Contains("Multiple Modules with ID"))
            {
                ModuleInfo info = GetOrCreateModuleInfo(e.Sender);
                info.AddressConflict = true;
            }
        }

        /// <summary>
        /// Runs as an async void event handler for every received packet, so its exceptions do not
        /// reach DetectAsync.
        /// </summary>
        private async void ProcessPacket(object? sender, CanDataReceivedEventArgs args)
        {
            byte address = args.Data.Sender;
            if (address == (byte)Modules.VCG || address == (byte)Modules.CCI || address == (byte)Modules.VCG_ANS || address == (byte)Modules.CCI_ANS)
                return; // Handle some strange cases - best left ignored

            // Ignore boot loader update complete
            if (args.Data.PacketType == PacketType.ErrorPdo &&
                args.Data.Index == 0x80)
                return;

            // Error PDOs are not logged, but they still go through the command handling below.
            if (args.Data.PacketType != PacketType.ErrorPdo)
                _logger.LogDebug("Got detect response: {0}.", args.Data);

            await args.HandleAsync(async () =>
            {
                // Checked before GetOrCreateModuleInfo inserts the record, so the patch request is
                // sent for the first packet seen from an address; the reply is handled by the SDO
                // branch below.
                if (!_modules.ContainsKey(address))
                {
                    // Request patch version from a newly seen module
                    var firmwareRequest = CanData.CreateSdoRequest(false, 0x3001, 0x02, [], address);
                    await _can!.Write(firmwareRequest);
                }

                CanData data = args.Data;
                ModuleInfo info = GetOrCreateModuleInfo(address);

                // The top bit of the command id is masked off, so 0x85 and 0x05 both give command
                // 5.
                int command = data.CommandId & 0x7F;
                if (command == (byte)CanOpenFixedPdoCommand.SerialRequest)
                {
                    // Drops 0xFF padding bytes, then trims NUL characters and whitespace from the
                    // decoded text.
                    var serialBytes = data.Data.Where(b => b != 0xff).ToArray();
                    string serial = Encoding.UTF8.GetString(serialBytes, 0, serialBytes.Length)
                        .Trim('\0')
                        .Trim();

                    // Another module responded to serial request with a different serial number - we have a conflict
                    if (!string.IsNullOrWhiteSpace(info.SerialNumber) && serial != info.SerialNumber)
                    {
                        // Two different non-blank serials from one address mean that two devices
                        // share it; the newer serial then overwrites the stored one.
                        info.AddressConflict = true;
                    }

                    info.SerialNumber = serial;
                }
                else if (command == (byte)CanOpenFixedPdoCommand.GetVersion)
                {
                    // Version replies shorter than four bytes are ignored; byte 1 is the major and
                    // byte 2 the minor version, and byte 0 is not used.
                    if(args.Data.Data.Length >= 4)
                    {
                        info.InBootLoader = false;
                        info.FirmwareVersion = new Version(args.Data.Data[1], args.Data.Data[2]);
                    }
                }
                else if (args.Data.PacketType == PacketType.SdoResponse
                    && args.Data.Index == 0x3001
                    && args.Data.SubIndex == 0x02
                    && args.Data.CommandSpecifier == CanOpenSdoCommandSpecifiers.ReadResponse)
                {
                    // This answers the SDO read of index 0x3001, subindex 0x02 sent above, and its
                    // first data byte is the patch version.
                    info.InBootLoader = false;
                    info.PatchVersion = args.Data.Data[0];
                }
                else if(command == (byte)CanOpenFixedPdoCommand.BootLoaderInfo)
                {
                    // A boot loader reply makes the record complete on its own, as HasAll shows.
                    info.InBootLoader = true;
                }

                // Invoke detection callback AS SOON AS we have all the info on the device
                if (info.HasAll && !info.DetectionCallbackInvoked)
                {
                    // The view model is stored before the flag is set, so a record flagged as
                    // invoked always has one for DetectAsync to return.
                    info.ViewModel = CreateViewModel(info);
                    info.DetectionCallbackInvoked = true;
                    _logger.LogDebug("Invoking detection callback for {Address:X}", address);
                    _detectionCallback?.Invoke(info.ViewModel);
                }

                // Each packet wakes AwaitDetectionAsync, which checks completeness again; the
                // auto-reset event releases one wait per Set.
                _moduleUpdatedEvent.Set();
            });
        }

        private class ModuleInfo(byte address)
        {
            public byte Address { get; } = address;
            public bool AddressConflict { get; set; }
            public bool DetectionCallbackInvoked { get; set; }
            public Version? FirmwareVersion { get; set; }

            /// <summary>
            /// Firmware below major version 7 needs no patch number, so serial plus version 6.4 is
            /// complete, while 7.1 stays incomplete until the SDO patch reply arrives.
            /// </summary>
            public bool HasAll =>
                // Either boot loader state is present
                InBootLoader ||
                // Or all fields needed populated
                (!string.IsNullOrEmpty(SerialNumber) &&
                    FirmwareVersion is not null &&
                    (FirmwareVersion?.Major < 7 || PatchVersion is not null)
                    );

            public bool InBootLoader { get; set; }
            public byte? PatchVersion { get; set; }
            public string? SerialNumber { get; set; }
            public ModuleViewModel? ViewModel { get; set; }
        }
    }
}
