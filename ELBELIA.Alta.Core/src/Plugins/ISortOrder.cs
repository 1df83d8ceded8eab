/*
 * Exposes an integer Order so that implementing objects can be sorted relative to one another.
 */
namespace ELBELIA.Alta.Plugins
{
    public interface ISortOrder
    {
        int Order { get; }
    }
}
