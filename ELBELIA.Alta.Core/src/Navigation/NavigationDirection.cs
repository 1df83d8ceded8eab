namespace ELBELIA.Alta.Navigation;

/// <summary>
/// Numeric values are explicit.
/// </summary>
public enum NavigationDirection
{
    /// <summary>
    /// Moving Up.
    /// </summary>
    Up = 0,

    /// <summary>
    /// Moving Down.
    /// </summary>
    Down = 1,

    /// <summary>
    /// Moving Left.
    /// </summary>
    Left = 2,

    /// <summary>
    /// Moving Right.
    /// </summary>
    Right = 3
}
