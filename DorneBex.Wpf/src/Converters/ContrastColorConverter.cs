using MaterialDesignColors.ColorManipulation;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DorneBex.Wpf.Converters;

/// <summary>
/// A XAML value converter to convert colors to text colors while complying to
/// Material Design 500 color contrast rules. If dark on the lighter colors or if
/// light on the darker colors. False values can be set to either revert the values
/// to their original state or to a lighter color like white. True values can then
/// set to a dark text if true and to a light text if false. False will then rever
/// the light and dark values, see.
/// </summary>
public class ContrastColorConverter : IValueConverter
{
    /// <summary>
    /// Created on first use so ResourceKeys is not touched until a contrast colour is needed. Alpha
    /// 0x63 is 99 of 255, about 39% opacity, unlike the 0.6 brush opacity in
    /// ContrastBrushConverter.
    /// </summary>
    private static readonly Lazy<Color> DarkOnSurfaceAlternateColor = new Lazy<Color>(() =>
    {
        var color = ResourceKeys.DarkOnSurfaceColor;
        color.A = 0x63;
        return color;
    });

    private static readonly Lazy<Color> LightOnSurfaceAlternateColor = new Lazy<Color>(() =>
    {
        var color = ResourceKeys.LightOnSurfaceColor;
        color.A = 0x63;
        return color;
    });

    /// <summary>
    /// Constructs a <see cref="ContrastColorConverter"/>.
    /// </summary>
    public ContrastColorConverter()
    {
        // Text is not handled by any case in GetContrastColor, so it takes the default on-surface
        // colour.
        ContrastColor = ContrastColor.Text;
    }

    /// <summary>
    /// Gets/Sets the Contrast Color Enum value for the converter.
    /// </summary>
    /// <remarks>
    /// This defaults to Text.
    /// </remarks>
    public ContrastColor ContrastColor { get; set; }

    /// <summary>
    /// Converts a colour brush value to a text colour value, compliant
    /// to Material Design 500 colour contrast rules.
    /// </summary>
    /// <param name="value">The colour brush value to convert.</param>
    /// <param name="targetType">Defines the target type to covert to.</param>
    /// <param name="parameter">An extra parameter object used for covnersion.</param>
    /// <param name="culture">The culture value to use in the conversion.</param>
    /// <returns>The text colour value according to Material Design 500 colour contrast rules. Default background color if converted value is null.</returns>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        Color color;
        // A brush only contributes its Color, so the brush's own Opacity plays no part in the
        // contrast decision.
        if (value is System.Windows.Media.SolidColorBrush brush)
        { 
            color = brush.Color;
        }
        else if (value is Color)
        {
            color = (Color)value;
        }
        else
        {
            string? hexColor = value as string;
            // If unmatched type, use a default brush.
            if (string.IsNullOrEmpty(hexColor))
            {
                // This fallback is returned without any contrast check, so the colour does not
                // depend on a background.
                return ResourceKeys.OnSurfaceColor;
            }
            // An unparsable string makes ColorConverter throw. The empty string is handled above,
            // as the brush converter does.
            color = (Color)ColorConverter.ConvertFromString(hexColor);
        }

        return GetContrastColor(color, ContrastColor);
    }

    /// <summary>
    /// Converts back a colour brush value to a text colour value, compliant
    /// to Material Design 500 colour contrast rules. Not implemented.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <param name="targetType">The value to convert to.</param>
    /// <param name="parameter">An extra parameter used for conversion.</param>
    /// <param name="culture">The culture value to use.</param>
    /// <exception cref="NotSupportedException">Always thrown; converting back is not supported.</exception>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Gets a text colour value for a given colour value, compliant to Material Design 500 colour contrast rules.
    /// </summary>
    /// <param name="color">The base colour value to check for contrast on.</param>
    /// <param name="contrastColor">The Contrast Color Enum value to indicat which type of color to convert between.</param>
    /// <returns>A light or dark colour value for the base colour.</returns>
    public static Color GetContrastColor(Color color, ContrastColor? contrastColor = null)
    {
        // A dark background needs light text. The Dark* resources appear to be the light-on-dark
        // set, so "dark" in these names refers to the theme, not to the colour returned.
        var lightColorNeeded = NeedsLightColorForContrast(color);

        if (lightColorNeeded == true)
        {
            // A null contrastColor and Text both fall through to the default on-surface colour.
            return contrastColor switch
            {
                ContrastColor.Icon => ResourceKeys.DarkOnSurfaceColor,
                ContrastColor.Surface => ResourceKeys.DarkSurfaceColor,
                ContrastColor.Divider => ResourceKeys.DarkDividerOnSurfaceColor,
                ContrastColor.Alternate => DarkOnSurfaceAlternateColor.Value,
                _ => ResourceKeys.DarkOnSurfaceColor,
            };
        }
        else
        {
            return contrastColor switch
            {
                ContrastColor.Icon => ResourceKeys.LightOnSurfaceColor,
                ContrastColor.Surface => ResourceKeys.LightSurfaceColor,
                ContrastColor.Divider => ResourceKeys.LightDividerOnSurfaceColor,
                ContrastColor.Alternate => LightOnSurfaceAlternateColor.Value,
                _ => ResourceKeys.LightOnSurfaceColor,
            };
        }
    }

    /// <summary>
    /// Checks if the given color requires using dark or bright colors on top of it to be consistent
    /// with the Material Design 500 colour contrast rules.
    /// </summary>
    /// <param name="color">The color to check for.</param>
    /// <returns>True if a light color contrast should be used for the given color. False otherwise.</returns>
    public static bool NeedsLightColorForContrast(Color color)
    {
        return ColorAssist.IsDarkColor(color);
    }
}
