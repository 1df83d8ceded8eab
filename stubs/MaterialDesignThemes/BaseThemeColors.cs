// Stand-in for MaterialDesignThemes' neutral palette: Neutral100 is the dark tone, Neutral900 the light one.
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf.Themes.Internal;

public static class BaseThemeColors
{
    public static Color Neutral100 { get; } = Color.FromRgb(0x1E, 0x1E, 0x1E);
    public static Color Neutral900 { get; } = Color.FromRgb(0xE3, 0xE3, 0xE3);
}
