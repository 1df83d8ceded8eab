/*
 * Combines actuator settings with command behaviour and adds connection state, which raises an
 * event when it changes.
 */
namespace ELBELIA.Devices.VCG.Commands;

public interface IVCGActuatorCommands : IActuatorProperties, IVCGCommand, IDisposable
{
    bool IsConnected { get; }
    Task InvalidateConnected(bool isConnected);
    Task Initialize();
    event EventHandler<AsyncEventArgs> IsConnectedChanged;
}
