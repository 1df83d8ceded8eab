// Stand-in for MaterialDesignThemes' CustomColorTheme: a resource dictionary that writes the theme's brushes and colours once base theme, primary and secondary colours are all set.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class CustomColorTheme : ResourceDictionary
{
    private BaseTheme? _baseTheme;
    private Color? _primaryColor;
    private Color? _secondaryColor;

    public BaseTheme? BaseTheme
    {
        get => _baseTheme;
        set
        {
            _baseTheme = value;
            TryApplyTheme();
        }
    }

    public Color? PrimaryColor
    {
        get => _primaryColor;
        set
        {
            _primaryColor = value;
            TryApplyTheme();
        }
    }

    public Color? SecondaryColor
    {
        get => _secondaryColor;
        set
        {
            _secondaryColor = value;
            TryApplyTheme();
        }
    }

    private void TryApplyTheme()
    {
        if (BaseTheme is { } baseTheme && PrimaryColor is { } primary && SecondaryColor is { } secondary)
        {
            ApplyTheme(Theme.Create(baseTheme, primary, secondary));
        }
    }

    /// <summary>Writes the theme's keys into this dictionary; subclasses add theirs after calling this.</summary>
    protected virtual void ApplyTheme(Theme theme)
    {
        SetBrushAndColor("MaterialDesign.Brush.Background", theme.Background);
        SetBrushAndColor("MaterialDesign.Brush.Foreground", theme.Foreground);
        SetBrushAndColor("MaterialDesign.Brush.Primary", theme.PrimaryMid);
        SetBrushAndColor("MaterialDesign.Brush.Primary.Foreground", theme.PrimaryMidForeground);
        SetBrushAndColor("MaterialDesign.Brush.Secondary", theme.SecondaryMid);
        SetBrushAndColor("MaterialDesign.Brush.Secondary.Light", theme.SecondaryLight);
        SetBrushAndColor("MaterialDesign.Brush.Secondary.Dark", theme.SecondaryDark);
        SetBrushAndColor("MaterialDesign.Brush.ColorZone.LightBackground", theme.ColorZoneLightBackground);
        SetBrushAndColor("MaterialDesign.Brush.ColorZone.LightForeground", theme.ColorZoneLightForeground);
        SetBrushAndColor("MaterialDesign.Brush.ColorZone.DarkBackground", theme.ColorZoneDarkBackground);
        SetBrushAndColor("MaterialDesign.Brush.ColorZone.DarkForeground", theme.ColorZoneDarkForeground);
    }

    /// <summary>Stores a frozen brush under key and its colour under key + ".Color".</summary>
    private void SetBrushAndColor(string key, ColorReference colorReference)
    {
        if (colorReference.Color is not { } color)
        {
            return;
        }

        var brush = new SolidColorBrush(color);
        brush.Freeze();
        this[key] = brush;
        this[key + ".Color"] = color;
    }
}
