using MaterialDesignColors.ColorManipulation;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DorneBex.Wpf.Converters;

/// <summary>
/// A XAML value converter to convert colors to text brushes while complying to
/// Material Design 500 color contrast rules. If dark on the lighter colors or if
/// light on the darker colors. False values can be set to either revert the values
/// to their original state or to a lighter color like white. True values can then
/// set to a dark text if true and to a light text if false. False will then rever
/// the light and dark values, see.
/// </summary>
public class ContrastBrushConverter : IValueConverter
{
    /// <summary>
    /// Constructs a <see cref="ContrastBrushConverter"/>.
    /// </summary>
    public ContrastBrushConverter()
    {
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
    /// Converts a colour brush value to a text colour brush value, compliant
    /// to Material Design 500 colour contrast rules.
    /// </summary>
    /// <param name="value">The colour brush value to convert.</param>
    /// <param name="targetType">Defines the target type to covert to.</param>
    /// <param name="parameter">An extra parameter object used for covnersion.</param>
    /// <param name="culture">The culture value to use in the conversion.</param>
    /// <returns>A text brush compliant to Material Design 500 colour contrast rules. Default background color brush if converted value is null.</returns>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        Color color;
        // A brush only contributes its Color, so the brush's own Opacity plays no part in the
        // contrast decision.
        if (value is SolidColorBrush brush)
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
            if (hexColor == null || string.IsNullOrEmpty(hexColor))
            {
                // This returns a Brush built from the default on-surface color.
                return new SolidColorBrush(ResourceKeys.OnSurfaceColor);
            }
            // An unparsable string makes ColorConverter throw; only null and the empty string are
            // guarded against.
            color = (Color)ColorConverter.ConvertFromString(hexColor);
        }

        return GetContrastBrush(color, ContrastColor);
    }

    /// <summary>
    /// Converts back a colour brush value to a text colour brush value, compliant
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
    /// These two brushes are built once and shared by every caller. They are unfrozen, so changing
    /// one would change it everywhere it is used.
    /// </summary>
    private static readonly Lazy<Brush> DarkOnSurfaceAlternateBrush = new Lazy<Brush>(() =>
    {
        var brush = new SolidColorBrush(ResourceKeys.DarkOnSurfaceColor);
        brush.Opacity = 0.6;
        return brush;
    });

    private static readonly Lazy<Brush> LightOnSurfaceAlternateBrush = new Lazy<Brush>(() =>
    {
        var brush = new SolidColorBrush(ResourceKeys.LightOnSurfaceColor);
        brush.Opacity = 0.6;
        return brush;
    });

    /// <summary>
    /// Gets a text brush for a given colour value, compliant to Material Design 500 colour contrast rules.
    /// </summary>
    /// <param name="color">The base colour value to check for contrast on.</param>
    /// <param name="contrastColor">The Contrast Color Enum value to indicat which type of color to convert between.</param>
    /// <returns>A <see cref="System.Windows.Media.Brush"/> object of a light or dark colour compared to the base colour.</returns>
    public static Brush GetContrastBrush(Color color, ContrastColor? contrastColor = null)
    {
        var lightColorNeeded = NeedsLightColorForContrast(color);

        // A null contrastColor and the Text value both end up with the plain on-surface brush,
        // through the else branch or the default arm.
        if (contrastColor != null)
        {
            return contrastColor switch
            {
                ContrastColor.Icon => lightColorNeeded ? ResourceKeys.DarkIconOnSurfaceBrush : ResourceKeys.LightIconOnSurfaceBrush,
                ContrastColor.Surface => lightColorNeeded ? ResourceKeys.DarkSurfaceBrush : ResourceKeys.LightSurfaceBrush,
                ContrastColor.Divider => lightColorNeeded ? ResourceKeys.DarkDividerOnSurfaceBrush : ResourceKeys.LightDividerOnSurfaceBrush,
                ContrastColor.Alternate => lightColorNeeded ? DarkOnSurfaceAlternateBrush.Value : LightOnSurfaceAlternateBrush.Value,
                _ => lightColorNeeded ? ResourceKeys.DarkOnSurfaceBrush : ResourceKeys.LightOnSurfaceBrush,
            };
        }
        else
        {
            return lightColorNeeded ? ResourceKeys.DarkOnSurfaceBrush : ResourceKeys.LightOnSurfaceBrush;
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
