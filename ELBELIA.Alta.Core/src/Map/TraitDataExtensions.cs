namespace ELBELIA.Alta.Map;

/// <summary>
/// Helpers for reading trait data values.
/// </summary>
public static class TraitDataExtensions
{
    /// <summary>
    /// Gets the value of the Trait data as a nullable value type.
    /// </summary>
    /// <typeparam name="T">The value type.</typeparam>
    /// <param name="traitData">The Trait data.</param>
    /// <returns>The nullable value.</returns>
    public static T? ToNullable<T>(this TraitData traitData) where T : struct => (T?)traitData?.Value;
}
