using Microsoft.Extensions.Logging;

namespace DorneBex.Core.IO.Ports;

/// <summary>
/// Default serial port provider that creates native, FTDI D2XX or wrapped serial port instances.
/// </summary>
[Injectable<ISerialPortProvider>(InjectAs.Singleton)]
[Injectable<INamedSerialPortProvider>(InjectAs.Singleton)]
public class SerialPortProvider(ILoggerFactory loggerFactory) : INamedSerialPortProvider
{
    private readonly ILoggerFactory _loggerFactory = loggerFactory
        ?? throw new ArgumentNullException(nameof(loggerFactory));

    /// <summary>
    /// Without traditional events the native port is returned. The wrapper is only built when the
    /// flag is true, so the flag it receives is always true.
    /// </summary>
    public ISerialPort GetPort(bool useTraditionalEvents = false)
    {
        if (!useTraditionalEvents)
        {
            return new Windows.IO.NativeSerialPort(_loggerFactory.CreateLogger<Windows.IO.NativeSerialPort>());
        }

        return new SerialPortWrapper(useTraditionalEvents, _loggerFactory.CreateLogger<SerialPortWrapper>());
    }

    public IEnumerable<string> GetPortNames() => System.IO.Ports.SerialPort.GetPortNames();

    /// <summary>
    /// An FTDI identifier uses the D2XX driver when that driver is available. Otherwise it is
    /// mapped to its plain COM name if possible, and every other name goes to the native port
    /// unchanged.
    /// </summary>
    public ISerialPort GetPort(string portName)
    {
        // Check if this is an FTDI COM port that actually maps to a D2XX device
        bool isFtdiPort = FtdiD2xxPort.IsFtdiPortIdentifier(portName);

        if (isFtdiPort && FtdiD2xxPort.IsFtdiD2xxAvailable)
        {
            // FTDI D2XX API is available, try using it directly
            var ftdiPort = new FtdiD2xxPort(_loggerFactory.CreateLogger<FtdiD2xxPort>())
            {
                PortName = portName
            };
            return ftdiPort;
        }

        // Check if we should fall back to native for FTDI COM numbers
        if (isFtdiPort && FtdiD2xxPort.TryGetComPortNumber(portName, out int comPort))
        {
            // Use the plain COM name with the native driver
            portName = $"COM{comPort}";
        }
        // Default to native serial port implementation
        var nativePort = new Windows.IO.NativeSerialPort(_loggerFactory.CreateLogger<Windows.IO.NativeSerialPort>());
        nativePort.PortName = portName;
        return nativePort;
    }
}
