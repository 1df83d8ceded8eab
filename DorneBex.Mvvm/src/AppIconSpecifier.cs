using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DorneBex.Mvvm;

/// <summary>
/// Manages an app icon specification string of the form <c>appIcon:icon:size:color</c>,
/// where the only required value is <c>icon</c>, also known as <see cref="AppIcon"/>.
/// </summary>
/// <param name="Icon">The <see cref="AppIcon"/>.</param>
/// <param name="Color">The <see cref="Color"/>.</param>
/// <param name="Size">The size.</param>
public partial record AppIconSpecifier(AppIcon Icon, Color? Color, int? Size)
{
    /// <summary>
    /// The pattern has no anchors, so a match may begin anywhere in the string and text after a
    /// three-digit color is ignored. Longer color alternatives are tried first so that a six- or
    /// eight-digit value is not cut short.
    /// </summary>
    [GeneratedRegex("appicon:((\\w)+):([1-9]\\d*)?:(#[0-9a-fA-F]{8}$|#[0-9a-fA-F]{6}$|#[0-9a-fA-F]{4}$|#[0-9a-fA-F]{3})?", RegexOptions.IgnoreCase)]
    private static partial Regex AppIconRegex();

    /// <summary>
    /// Parses an app icon specification string of the form <c>appIcon:[icon/path]:[size]:[color]</c>.
    /// </summary>
    /// <param name="specifier">The specification string to parse.</param>
    /// <param name="appIconSpecifier">The <see cref="AppIconSpecifier"/> instance.</param>
    /// <remarks>
    /// Parse succeeds anytime that either a partial or full app icon specifier string is parseable. The only required
    /// piece is the icon, which is actually an enumeration ordinal from <see cref="AppIcon"/>.
    /// </remarks>
    /// <returns>
    /// True if the <paramref name="specifier"/> could be parsed into a <see cref="AppIconSpecifier"/> instance being
    /// output via <paramref name="appIconSpecifier"/>; otherwise, false.
    /// </returns>
    public static bool TryParse(string specifier, [NotNullWhen(true)] out AppIconSpecifier? appIconSpecifier)
    {
        // Group numbers follow the pattern's parentheses, and the nested (\w) group takes index 2.
        // Adding a group before these shifts all three.
        const int groupIndexIcon = 1;
        const int groupIndexSize = 3;
        const int groupIndexColor = 4;

        var match = AppIconRegex().Match(specifier);
        if (match.Success)
        {
            // Icon
            if (!AppIconExtensions.TryParse(match.Groups[groupIndexIcon].Value, out var icon, true))
            {
                // A matched but unknown icon name still parses successfully, as None, rather than
                // failing.
                icon = AppIcon.None;
            }

            // Size
            int? size = null;
            // An omitted size leaves the group empty, so TryParse fails and the size stays null.
            // Digits that overflow int also leave it null.
            if (int.TryParse(match.Groups[groupIndexSize].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedSize))
            {
                size = parsedSize;
            }

            // Color
            Color? color = null;
            var parsedColor = match.Groups[groupIndexColor].Value;
            if (!string.IsNullOrWhiteSpace(parsedColor))
            {
                try
                {
                    // FromHtml may throw on some hex values the pattern admits. The color is then
                    // dropped while the parse still succeeds.
                    color = ColorTranslator.FromHtml(parsedColor);
                }
                catch
                {
                    color = null;
                }
            }

            appIconSpecifier = new AppIconSpecifier(icon, color, size);
            return true;
        }

        // If the specifier has no "appicon:" prefix, the whole string is tried as a bare icon
        // name, so "Home" parses like "appicon:Home::".
        if (AppIconExtensions.TryParse(specifier, out var backupIcon, true))
        {
            appIconSpecifier = new AppIconSpecifier(backupIcon, null, null);
            return true;
        }

        appIconSpecifier = null;
        return false;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return Serialize();
    }

    /// <summary>
    /// Serializes the specifier to string form.
    /// </summary>
    /// <returns>The serialized form.</returns>
    public string Serialize()
    {
        // Null size or color become empty text, so the colons stay in place: an icon with neither
        // value serializes as "appicon:Home::". TryParse can read this back.
        return FormattableString.Invariant($"appicon:{Icon.ToStringFast()}:{SizeToString()}:{ColorToHex()}");
    }

    private string? SizeToString()
    {
        return Size?.ToString(CultureInfo.InvariantCulture);
    }

    private string? ColorToHex()
    {
        if (Color == null)
        {
            return null;
        }

        return ColorTranslator.ToHtml(Color.Value);
    }
}
