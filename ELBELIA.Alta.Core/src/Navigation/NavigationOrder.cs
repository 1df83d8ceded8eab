namespace ELBELIA.Alta.Navigation;

/// <summary>
/// Defines the order of a the pieces left to right.
/// </summary>
public enum NavigationOrder
{
    /// <summary>
    /// Navigation order is 4,3,2,1.
    /// </summary>
    NoteTaking = 0,

    /// <summary>
    /// Navigation order is 1,2,3,4.
    /// </summary>
    Harvest = 1
}
