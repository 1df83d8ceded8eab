using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;

using ELBELIA.Devices.CAN;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG.Emulator;

using DorneBex.Core.IO.Ports;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// Provides instances of <see cref="ICanPort"/> for VCG devices
/// </summary>
public sealed class CanPortProvider : ICanPortProvider, IDisposable
{
    private readonly CompositeDisposable _disposables = [];
    private readonly IEmulatorProvider<Emulator.Emulator> _emulatorProvider;
    private readonly IVCGFirmwareDevice _firmwareDevice;
    private readonly ILoggerFactory _loggerFactory;
    private readonly VcgSerialPortProvider _serialPortProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="CanPortProvider"/> class
    /// </summary>
    /// <param name="firmwareDevice">Instance of <see cref="IFirmwareDevice"/> interface for use in deciding
    /// which serial port name to use.</param>
    /// <param name="emulatorProvider">An instance of <see cref="IEmulatorProvider{TEmulator}"/></param>
    /// <param name="serialPortProvider">An instance of <see cref="INamedSerialPortProvider"/> for use when
    /// testing the real <see cref="SerialCanPort"/> implementation.</param>
    /// <param name="loggerFactory">An instance of <see cref="ILoggerFactory"/> for use in creating loggers</param>
    /// <exception cref="ArgumentNullException"></exception>
    public CanPortProvider(IVCGFirmwareDevice firmwareDevice,
        IEmulatorProvider<Emulator.Emulator> emulatorProvider,
        INamedSerialPortProvider serialPortProvider,
        ILoggerFactory loggerFactory)
    {
        // serialPortProvider is checked first because it is wrapped in VcgSerialPortProvider below
        // instead of being stored as a field.
        serialPortProvider.ThrowIfNull(nameof(serialPortProvider));

        _firmwareDevice = firmwareDevice ?? throw new ArgumentNullException(nameof(firmwareDevice));
        _emulatorProvider = emulatorProvider ?? throw new ArgumentNullException(nameof(emulatorProvider));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

        _serialPortProvider = new VcgSerialPortProvider(serialPortProvider, _loggerFactory.CreateLogger<VcgSerialPortProvider>());

        // Only devices that expose a transport setting steer the preferred transport; for all
        // others the serial provider keeps its default.
        if (firmwareDevice is ICanTransportPreferenceConfigurable canTransportConfigurable)
        {
            // StartWith pushes the current setting value right away, so the preference is applied
            // before the first change event arrives. The subscription is kept in _disposables so
            // the event handler is detached on Dispose.
            _disposables.Add(
                Observable.FromEventPattern<DevicePropertyValueReceivedEventArgs>(
                    h => canTransportConfigurable.CanCommunicationTransportSetting.ValueReceived += h,
                    h => canTransportConfigurable.CanCommunicationTransportSetting.ValueReceived -= h)
                .Select(v => (CanCommunicationTransport)v.EventArgs.Value)
                .StartWith([canTransportConfigurable.CanCommunicationTransportSetting.Value])
                .Subscribe(v => _serialPortProvider.PreferredTransport = v));
        }
    }

    /// <inheritdoc />
    public ICanPort CreateCanPort()
    {
        // When the emulator is enabled, no serial port is opened. The flag is read on each call,
        // so changing it affects later ports only.
        if (_firmwareDevice.EnableEmulator) return _emulatorProvider.Create();

        // A new SerialCanPort is built on each call, but all of them share one serial provider, so
        // each one sees the latest preferred transport.
        return new SerialCanPort(new DefaultCanPortDetector(), _serialPortProvider, _loggerFactory);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _disposables?.Dispose();
    }
}
