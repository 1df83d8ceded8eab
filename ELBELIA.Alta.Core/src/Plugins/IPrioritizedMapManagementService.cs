/*
 * Combines map management with map buttons and adds an integer Priority; how priorities are
 * compared is left to the code that reads them.
 */
namespace ELBELIA.Alta.Plugins
{
    public interface IPrioritizedMapManagementService : IMapManagementService, IMapButtonProvider
    {
        int Priority { get; }
    }
}
