// Stand-in for MaterialDesignThemes' base theme choice.
namespace MaterialDesignThemes.Wpf;

public enum BaseTheme
{
    /// <summary>Follows the Windows app theme.</summary>
    Inherit,
    Light,
    Dark,
}
