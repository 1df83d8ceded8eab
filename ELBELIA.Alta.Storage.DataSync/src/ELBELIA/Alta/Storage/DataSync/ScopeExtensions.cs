namespace ELBELIA.Alta.Storage.DataSync;

/// <summary>
/// Lets a step with side effects, such as an in-place sort, sit in a call chain.
/// </summary>
internal static class ScopeExtensions
{
    /// <summary>
    /// Runs the action on the value and hands the same value on.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
