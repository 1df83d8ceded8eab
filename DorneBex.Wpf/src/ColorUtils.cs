/*
 * Computes the relative luminance of sRGB colors to decide between a light or dark contrasting
 * color, and parses hex color strings into channel values. Each channel is scaled to 0–1,
 * linearized, then weighted by the Rec. 709 coefficients. NeedsLightColorForContrast compares that
 * sum against LuminanceThreshold, while GetARGBFromHex reads digits through ToHex and ToHexD.
 */
using System;

namespace DorneBex.Wpf;

internal static class ColorUtils
{
    /// <summary>
    /// Luminance at or below this value calls for a light foreground. For example, white gives 1.0,
    /// so the answer is false, and mid-gray 128,128,128 gives about 0.216, so the answer is true.
    /// </summary>
    public const double LuminanceThreshold = 0.498;

    public static double GetLuminance(byte r, byte g, byte b)
    {
        return Linearize(r / 255.0) * 0.2126 + Linearize(g / 255.0) * 0.7152 + Linearize(b / 255.0) * 0.0722;
    }

    public static double GetLuminance(double r, double g, double b)
    {
        // this check assume that all colors will be floats between 0 and 1 or all colors will be integers between 0 and 255
        if (r <= 1 && g <= 1 && b <= 1)
        {
            return Linearize(r) * 0.2126 + Linearize(g) * 0.7152 + Linearize(b) * 0.0722;
        }

        return Linearize(r / 255.0) * 0.2126 + Linearize(g / 255.0) * 0.7152 + Linearize(b / 255.0) * 0.0722;
    }

    public static bool NeedsLightColorForContrast(double r, double g, double b)
    {
        return GetLuminance(r, g, b) <= LuminanceThreshold;
    }

    public static bool NeedsLightColorForContrast(double luminance)
    {
        return luminance <= LuminanceThreshold;
    }

    /// <summary>
    /// Applies inverse sRGB gamma: a linear segment below 0.04045 and a 2.4 power curve above it.
    /// For example, 0.5 maps to about 0.214.
    /// </summary>
    private static double Linearize(double colorChannel)
    {
        return colorChannel <= 0.04045
            ? colorChannel / 12.92f
            : Math.Pow((colorChannel + 0.055) / 1.055, 2.4);
    }

    private static uint ToHex(char c)
    {
        ushort x = c;

        if (x >= '0' && x <= '9')
        {
            return x - (uint)'0';
        }

        // Setting bit 0x20 folds ASCII 'A'–'F' to 'a'–'f'. Any other non-digit character falls
        // through and returns 0.
        x |= 0x20;

        if (x >= 'a' && x <= 'f')
        {
            return x - (uint)'a' + 10;
        }

        return 0;
    }

    private static uint ToHexD(char c)
    {
        var x = ToHex(c);

        // Duplicates the nibble for the short forms. For example, 'a' gives 10, which becomes 0xAA
        // = 170.
        return (x << 4) | x;
    }

    /// <summary>
    /// Creates an argb color from a hexadecimal string representation.
    /// </summary>
    public static (int? a, int r, int g, int b)? GetARGBFromHex(string? hex)
    {
        // Returns null for null, empty or strings under three characters. '#ab' passes this check,
        // but its two digits fall to the default case.
        if (string.IsNullOrEmpty(hex) || hex!.Length < 3)
        {
            return null;
        }

        // Skips a leading '#', then dispatches on the remaining digit count. Alpha is null in the
        // 3- and 6-digit forms.
        int i = hex![0] == '#' ? 1 : 0, l = hex.Length - i;
        uint r, g, b, a;
        switch (l)
        {
            case 3: // #rgb
                r = ToHexD(hex[i++]);
                g = ToHexD(hex[i++]);
                b = ToHexD(hex[i]);
                return (null, (int)r, (int)g, (int)b);
            case 4: // #argb
                a = ToHexD(hex[i++]);
                r = ToHexD(hex[i++]);
                g = ToHexD(hex[i++]);
                b = ToHexD(hex[i]);
                return ((int)a, (int)r, (int)g, (int)b);
            case 6: // #rrggbb
                // For example, '#1a2b3c' gives (null, 26, 43, 60), and the 3-digit '#f80' path
                // gives (null, 255, 136, 0).
                return (null, (int)(ToHex(hex[i++]) << 4 | ToHex(hex[i++])), (int)(ToHex(hex[i++]) << 4 | ToHex(hex[i++])), (int)ToHex(hex[i++]) << 4 | (int)ToHex(hex[i]));
            case 8: // #aarrggbb
                a = ToHex(hex[i++]) << 4 | ToHex(hex[i++]);
                return ((int)a, (int)(ToHex(hex[i++]) << 4 | ToHex(hex[i++])), (int)(ToHex(hex[i++]) << 4 | ToHex(hex[i++])), (int)ToHex(hex[i++]) << 4 | (int)ToHex(hex[i]));
            default:
                return null;
        }
    }

}
