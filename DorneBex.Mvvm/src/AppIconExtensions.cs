namespace DorneBex.Mvvm;

/// <summary>
/// Fast name lookups for <see cref="AppIcon"/>, in the form the enum extensions generator gives them.
/// </summary>
public static class AppIconExtensions
{
    private static readonly Dictionary<AppIcon, string> Names =
        Enum.GetValues<AppIcon>().ToDictionary(icon => icon, icon => Enum.GetName(icon)!);

    /// <summary>
    /// Returns the member name; a value that names no member gives its number, as ToString does.
    /// </summary>
    public static string ToStringFast(this AppIcon value)
        => Names.TryGetValue(value, out var name) ? name : ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses a member name only; numbers are not accepted.
    /// </summary>
    public static bool TryParse(string? name, out AppIcon value, bool ignoreCase)
    {
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        foreach (var pair in Names)
        {
            if (string.Equals(pair.Value, name, comparison))
            {
                value = pair.Key;
                return true;
            }
        }

        value = default;
        return false;
    }
}
