using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;

namespace DorneBex.Wpf;

/// <summary>
/// Provides extension methods for <see cref="Color"/> structures.
/// </summary>
public static class ColorExtensions
{
    /// <summary>
    /// One shared converter instance serves every conversion.
    /// </summary>
    private static readonly ColorConverter ColorConverter = new();

    /// <summary>
    /// Converts a <see cref="Color"/> to its string representation.
    /// </summary>
    /// <param name="color">The <see cref="Color"/> to convert.</param>
    /// <returns>A string representation of the color.</returns>
    public static string ConvertColorToString(this Color color)
    {
        // Returns the converter's own text form, such as #AARRGGBB for colors made from ARGB
        // values.
        return ColorConverter.ConvertToString(color)!;
    }

    /// <summary>
    /// Converts a string representation of a color to a <see cref="Color"/>.
    /// </summary>
    /// <param name="color">The string representation of the color.</param>
    /// <returns>The <see cref="Color"/> represented by the string.</returns>
    public static Color ConvertStringToColor(string color)
    {
        try
        {
            // Named colors and forms the converter accepts are tried first; any parse failure
            // falls back to plain hex parsing.
            return (Color) ColorConverter.ConvertFromString(color)!;
        }
        catch (Exception)
        {
            return GetColorFromHexString(color);
        }
    }

    /// <summary>
    /// Darkens the specified <see cref="Color"/> by a specified amount.
    /// </summary>
    /// <param name="color">The <see cref="Color"/> to darken.</param>
    /// <returns>A new <see cref="Color"/> that is a darker version of the input color.</returns>
    public static Color DarkenColor(this Color color)
    {
        // Fixed step of 0.3, about 76 units per channel: 200 becomes 123.
        return DarkenColorByAmount(color, 0.3);
    }

    /// <summary>
    /// Darkens the specified <see cref="Color"/> by a specified amount.
    /// </summary>
    /// <param name="inColor">The <see cref="Color"/> to darken.</param>
    /// <param name="inAmount">The amount to darken the color by.</param>
    /// <returns>A new <see cref="Color"/> that is a darker version of the input color.</returns>
    public static Color DarkenColorByAmount(this Color inColor, double inAmount)
    {
        // Subtracts a fraction of the full channel range rather than scaling, clamped at 0; the
        // result is always fully opaque, so the input alpha is dropped.
        return Color.FromRgb(
            (byte)Math.Max(0, inColor.R - (255 * inAmount)),
            (byte)Math.Max(0, inColor.G - (255 * inAmount)),
            (byte)Math.Max(0, inColor.B - (255 * inAmount))
        );
    }

    /// <summary>
    /// Gets the brightness of the specified <see cref="Color"/>.
    /// </summary>
    /// <param name="color">The <see cref="Color"/> to get the brightness of.</param>
    /// <returns>The brightness of the color, as a value between 0 and 1.</returns>
    public static float GetBrightness(this Color color)
    {
        // Channels are scaled to 0..1, so the result is the HSL lightness: (max + min) / 2. For
        // (255, 0, 0) that is 0.5.
        var r = color.R / 255.0f;
        var g = color.G / 255.0f;
        var b = color.B / 255.0f;
      
        var max = r;
        var min = r;

        if (g > max)
        {
            max = g;
        }

        if (b > max)
        {
            max = b;
        }

        if (g < min)
        {
            min = g;
        }

        if (b < min)
        {
            min = b;
        }

        // Luminosity is the average of the max and min rgb color intensities.
        return (max + min) / 2;
    }

    /// <summary>
    /// Converts a hexadecimal string to a <see cref="Color"/>.
    /// </summary>
    /// <param name="hexString">The hexadecimal string to convert.</param>
    /// <returns>The <see cref="Color"/> represented by the hexadecimal string.</returns>
    public static Color GetColorFromHexString([Localizable(false)]this string hexString)
    {
        // Only the first six hex digits are read as RRGGBB, so an eight-digit #AARRGGBB value is
        // misread as its first three bytes; alpha is always 255.
        var hex = hexString.TrimStart('#');

        // Strings shorter than six digits give Transparent instead of throwing; invalid hex digits
        // still throw FormatException.
        if (hex.Length < 6)
        {
            return Colors.Transparent;
        }

        // some colors in our app are three bytes instead of four
        var rPass = byte.Parse(hex.Substring(0, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        var gPass = byte.Parse(hex.Substring(2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        var bPass = byte.Parse(hex.Substring(4, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        return Color.FromArgb(255, rPass, gPass, bPass);
    }

    /// <summary>
    /// Gets the hue of the specified <see cref="Color"/>.
    /// </summary>
    /// <param name="color">The <see cref="Color"/> to get the hue of.</param>
    /// <returns>The hue of the color, as a value between 0 and 360.</returns>
    public static float GetHue(this Color color)
    {
        // Grays have no hue, and this also avoids dividing by zero when delta is 0.
        if (color.R == color.G && color.G == color.B)
        {
            return 0; // 0 makes hue as black
        }

        var r = color.R / 255.0f;
        var g = color.G / 255.0f;
        var b = color.B / 255.0f;

        float h = 0;
        var max = r;
        var min = r;

        if (g > max)
        {
            max = g;
        }

        if (b > max)
        {
            max = b;
        }

        if (g < min)
        {
            min = g;
        }

        if (b < min)
        {
            min = b;
        }

        var delta = max - min;

        // The hue sector comes from the largest channel, each spanning 120 degrees; for (255, 128,
        // 0), h = 128/255 × 60 ≈ 30.
        if (r == max)
        {
            h = (g - b) / delta;
        }
        else if (g == max)
        {
            h = 2 + ((b - r) / delta);
        }
        else if (b == max)
        {
            h = 4 + ((r - g) / delta);
        }

        h *= 60;
        // A negative value only occurs in the red sector when blue exceeds green, and is wrapped
        // into 0..360.
        if (h < 0)
        {
            h += 360;
        }

        return h;
    }

    /// <summary>
    /// Gets the saturation of the specified <see cref="Color"/>.
    /// </summary>
    /// <param name="color">The <see cref="Color"/> to get the saturation of.</param>
    /// <returns>The saturation of the color, as a value between 0 and 1.</returns>
    public static float GetSaturation(this Color color)
    {
        var r = color.R / 255.0f;
        var g = color.G / 255.0f;
        var b = color.B / 255.0f;

        float s = 0;
        var max = r;
        var min = r;

        if (g > max)
        {
            max = g;
        }

        if (b > max)
        {
            max = b;
        }

        if (g < min)
        {
            min = g;
        }

        if (b < min)
        {
            min = b;
        }

        if (max == min)
        {
            return s; // achromatic
        }

        var l = (max + min) / 2;
        // HSL saturation uses a different denominator for dark and light colors so the result
        // stays in 0..1.
        if (l <= 0.5)
        {
            return (max - min) / (max + min);
        }

        return (max - min) / (2 - max - min);
    }

    /// <summary>
    /// Lightens the specified <see cref="Color"/> by a specified amount.
    /// </summary>
    /// <param name="color">The <see cref="Color"/> to lighten.</param>
    /// <returns>A new <see cref="Color"/> that is a lighter version of the input color.</returns>
    public static Color LightenColor(this Color color)
    {
        // Fixed step of 0.3, about 76 units per channel.
        return LightenColorByAmount(color, 0.3);
    }

    /// <summary>
    /// Lightens the specified <see cref="Color"/> by a specified amount.
    /// </summary>
    /// <param name="inColor">The <see cref="Color"/> to lighten.</param>
    /// <param name="inAmount">The amount to lighten the color by.</param>
    /// <returns>A new <see cref="Color"/> that is a lighter version of the input color.</returns>
    public static Color LightenColorByAmount(this Color inColor, double inAmount)
    {
        // Unlike darkening, alpha is kept; channels are clamped at 255.
        return Color.FromArgb(
            inColor.A,
            (byte)Math.Min(255, inColor.R + (255 * inAmount)),
            (byte)Math.Min(255, inColor.G + (255 * inAmount)),
            (byte)Math.Min(255, inColor.B + (255 * inAmount))
        );
    }
}
