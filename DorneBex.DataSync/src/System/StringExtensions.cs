/*
 * Wraps ordinal, case-insensitive string containment and equality checks that use no culture
 * rules.
 */
namespace System;

internal static class StringExtensions
{
    public static bool ContainsIgnoreCase(this string str, string substring)
        => str.Contains(substring, StringComparison.OrdinalIgnoreCase);

    public static bool EqualsIgnoreCase(this string str, string other)
        => string.Equals(str, other, StringComparison.OrdinalIgnoreCase);
}
