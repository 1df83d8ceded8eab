/*
 * Navigation patterns with explicit values, including None as a fourth choice.
 */
namespace ELBELIA.Alta.Navigation;

public enum NavigationPattern
{
    Serpentine = 0,

    Sequential = 1,

    Circular = 2,

    None = 3,
}
