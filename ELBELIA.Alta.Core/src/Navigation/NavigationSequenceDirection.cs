/*
 * Chooses forward or backward travel, with explicit values.
 */
namespace ELBELIA.Alta.Navigation;

public enum NavigationSequenceDirection
{
    Forward = 0,

    Backward = 1
}
