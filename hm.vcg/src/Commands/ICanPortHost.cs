/*
 * Provides a CAN port from an object that is disposed asynchronously.
 */
namespace ELBELIA.Devices.VCG.Commands;

public interface ICanPortHost : IAsyncDisposable
{
    ICanPort CanPort { get; }
}
