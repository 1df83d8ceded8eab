namespace ELBELIA.Alta.Messaging;

/// <summary>
/// Serves as the size for buttons.
/// </summary>
public enum ButtonSize
{
    /// <summary>
    /// The button is small.
    /// </summary>
    Small,

    /// <summary>
    /// The button is medium.
    /// </summary>
    Medium,

    /// <summary>
    /// The button is large.
    /// </summary>
    Large
}
