namespace System;

/// <summary>
/// Both helpers use ordinal case-insensitive rules, so the current culture never changes the
/// result.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Checks if the string contains a substring using a case-insensitive comparison.
    /// </summary>
    public static bool ContainsIgnoreCase(this string str, string substring) => str.Contains(substring, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks if a string equals another string using an ordinal case-insensitive comparison.
    /// </summary>
    public static bool EqualsIgnoreCase(this string str, string other) => string.Equals(str, other, StringComparison.OrdinalIgnoreCase);
}
