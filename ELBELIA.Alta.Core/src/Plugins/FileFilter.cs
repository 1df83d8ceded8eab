using ELBELIA.Alta.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ELBELIA.Alta.Plugins;

/// <summary>
/// Represents configuration for a file open/save dialog's filter pairs.
/// </summary>
public struct FileFilter
{
    /// <summary>
    /// Init.
    /// </summary>
    /// <param name="description">
    /// Description of the file filter.
    /// </param>
    /// <param name="filterPatterns">
    /// File extensions to include.
    /// </param>
    public FileFilter(string description, params string[] filterPatterns)
    {
        Description = description;
        FilterPatterns = filterPatterns;
    }

    /// <summary>
    /// Get a file filter string.
    /// </summary>
    /// <param name="filters">
    /// Filter stuff.
    /// </param>
    /// <returns>
    /// Full filter string.
    /// </returns>
    public static string? GetFilterString(IEnumerable<FileFilter>? filters)
    {
        if (filters == null)
        {
            return null;
        }

        // This list keeps the distinct filters in first-seen order; duplicates found through
        // Equals add one pair only.
        var all = new List<FileFilter>();

        var sb = new StringBuilder();
        sb.Append(Resource.FileFilter_GetFilterString_Supported_File_Types_);
        // The flag is true once any pattern has been written, so the first pattern gets no leading
        // semicolon.
        var first = false;

        // First pass: the combined "all supported" entry lists every pattern, duplicates included,
        // e.g. {"*.a"},{"*.b","*.c"} gives "*.a;*.b;*.c".
        foreach (var ff in filters)
        {
            if (!all.Contains(ff))
            {
                all.Add(ff);
            }

            foreach (var item in ff.FilterPatterns)
            {
                if (first)
                {
                    sb.AppendFormat(";{0}", item);
                }
                else
                {
                    first = true;
                    sb.AppendFormat("{0}", item);
                }
            }
        }

        // Second pass: one description|mask pair per distinct filter, e.g. "|Text|*.txt;*.csv".
        foreach (var ff in all)
        {
            string? mask = null;
            foreach (var mi in ff.FilterPatterns)
            {
                // A null or empty first pattern leaves the mask empty, so the next pattern starts
                // it with no leading semicolon.
                if (string.IsNullOrEmpty(mask))
                {
                    mask = mi ?? "";
                }
                else
                {
                    mask += ";" + mi;
                }
            }

            sb.AppendFormat("|{0}|{1}", ff.Description, mask);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Description of the file filter.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// File extensions to include.
    /// </summary>
    public string[] FilterPatterns { get; }

    /// <summary>
    /// Determine equality.
    /// </summary>
    /// <param name="other">
    /// Other source.
    /// </param>
    /// <returns>
    /// Results.
    /// </returns>
    public bool Equals(FileFilter other)
    {
        if (!string.Equals(Description, other.Description))
        {
            return false;
        }

        if (FilterPatterns == null && other.FilterPatterns == null)
        {
            return true;
        }

        if (FilterPatterns == null || other.FilterPatterns == null)
        {
            return false;
        }

        if (FilterPatterns.Length != other.FilterPatterns.Length)
        {
            return false;
        }

        // Patterns are compared as sets of matching length, so order does not matter.
        return FilterPatterns.All(item => other.FilterPatterns.Contains(item));
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        return obj is FileFilter ff && Equals(ff);
    }

    /// <inheritdoc/>
    public override int GetHashCode() =>
        ((Description?.GetHashCode() ?? 0) * 397) ^ (FilterPatterns?.GetHashCode() ?? 0);
}
