/*
 * Supplies the current path set and the previous version's.
 */
namespace ELBELIA.Alta
{
    public interface IMirusPathsProvider
    {
        MirusPaths Current { get; }
        MirusPaths PreviousVersion { get; }
    }
}
