/*
 * Maps a filter Comparison to its display text: symbols or fixed words for most operators and
 * resource strings for the does-not-contain, has-value and is-empty checks.
 */
using System;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Properties;

namespace Uinta.Model;

public static class FilterExtensions
{
    public static string ToDisplayName(this Comparison comparison)
    {
        // A value with no mapping, such as an integer cast to Comparison, throws
        // ArgumentOutOfRangeException.
        return comparison switch
        {
            Comparison.Equal => "=",
            Comparison.GreaterThan => ">",
            Comparison.LessThan => "<",
            Comparison.GreaterThanOrEqual => "≥",
            Comparison.LessThanOrEqual => "≤",
            Comparison.Contains => "contains",
            Comparison.DoesNotContain => Resources.Filter_DoesNotContain,
            Comparison.IsNotNullOrEmpty => Resources.Filter_HasValue,
            Comparison.IsNullOrEmpty => Resources.Filter_IsEmpty,
            Comparison.NotEqual => "!=",
            Comparison.Between => "between",
            _ => throw new ArgumentOutOfRangeException(nameof(comparison), comparison, null)
        };
    }
}
