/*
 * Contract for getting a PortHandle asynchronously and closing the port; VcgServiceCommands
 * disposes each handle it gets.
 */
using System.Threading.Tasks;

namespace ELBELIA.ServiceApp;

public interface ICanPortManager
{
    Task<PortHandle> GetPort();
    Task ClosePort();
}
