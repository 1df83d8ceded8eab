namespace ELBELIA.Alta.Navigation;

/// <summary>
/// Creates the pattern navigator that walks a map in the given navigation pattern.
/// </summary>
public static class PatternNavigatorFactory
{
    public static IPatternNavigator CreatePatternNavigator(NavigationPattern pattern) => pattern switch
    {
        NavigationPattern.Serpentine => new SerpentinePatternNavigator(),
        NavigationPattern.Sequential => new SequentialPatternNavigator(),
        NavigationPattern.Circular => new NewCircularPatternNavigator(),
        _ => throw new ArgumentOutOfRangeException(nameof(pattern), pattern, null)
    };
}
