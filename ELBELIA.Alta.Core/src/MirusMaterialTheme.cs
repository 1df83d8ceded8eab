/*
 * Sets up a light Material Design theme with fixed primary and secondary colors, and publishes
 * named solid brushes for the rest of the UI. The static brushes are parsed from hex or taken from
 * WPF's Brushes, and they are stored in public fields that both callers and the theme read. The
 * constructor sets BaseTheme and the two palette colors. ApplyTheme first lets the base class
 * write its resources. It then registers a background brush and a matching foreground brush for
 * each color role, once under an Alta prefix and again under a Mirus prefix.
 */
using System;
using System.Windows.Media;
using DorneBex.Wpf;
using MaterialDesignThemes.Wpf;
using MaterialDesignThemes.Wpf.Themes.Internal;

namespace ELBELIA.Alta;

/// <summary>
/// Adding a new color role means adding a static brush and also adding its keys in ApplyTheme.
/// </summary>
public sealed class MirusMaterialTheme : JuniperMaterialTheme
{
    /// <summary>
    /// Supplies PrimaryBrush, and through it the theme's PrimaryColor; it is public so callers can
    /// reuse the hex string directly.
    /// </summary>
    public const string PrimaryColorHex = "#888B8D";
    /// <summary>
    /// Holds the same hex as MirusLightGreenHex, so SecondaryBrush and MirusLightGreenBrush show
    /// one color but are two separate brush objects.
    /// </summary>
    public const string SecondaryColorHex = "#6cc24a";
    
    private const string MirusLightGreenHex = "#6cc24a";
    private const string MirusDarkGreenHex = "#469925";
    private const string MirusLimeGreenHex = "#bfd400";
    private const string MirusGrayHex = "#5F5F5F";

    /// <summary>
    /// Each factory parses a hex string with ColorConverter, casts the boxed result to Color and
    /// freezes the brush so it can't be changed and can be shared across threads. A string
    /// ColorConverter cannot parse would throw when Value is first read.
    /// </summary>
    private static readonly Lazy<SolidColorBrush> LazyPrimaryBrush = new(static () =>
    {
        var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(PrimaryColorHex));
        brush.Freeze();
        return brush;
    });
    private static readonly Lazy<SolidColorBrush> LazySecondaryBrush = new(static () =>
    {
        var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(SecondaryColorHex));
        brush.Freeze();
        return brush;
    });
    
    private static readonly Lazy<SolidColorBrush> LazyMirusLightGreenBrush = new(static () =>
    {
        var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(MirusLightGreenHex));
        brush.Freeze();
        return brush;
    });
    private static readonly Lazy<SolidColorBrush> LazyMirusDarkGreenBrush = new(static () =>
    {
        var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(MirusDarkGreenHex));
        brush.Freeze();
        return brush;
    });
    private static readonly Lazy<SolidColorBrush> LazyMirusLimeGreenBrush = new(static () =>
    {
        var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(MirusLimeGreenHex));
        brush.Freeze();
        return brush;
    });
    private static readonly Lazy<SolidColorBrush> LazyMirusGrayBrush = new(static () =>
    {
        var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(MirusGrayHex));
        brush.Freeze();
        return brush;
    });
    
    /// <summary>
    /// These three role colors keep their hex as inline literals rather than named constants, so
    /// changing one means editing the literal here.
    /// </summary>
    private static readonly Lazy<SolidColorBrush> LazyCombineObservationBrush = new(static () =>
    {
        var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString("#7C54A4"));
        brush.Freeze();
        return brush;
    });

    private static readonly Lazy<SolidColorBrush> LazyGrainGageDataBrush = new(static () =>
    {
        var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString("#E7A24D"));
        brush.Freeze();
        return brush;
    });

    private static readonly Lazy<SolidColorBrush> LazyQuickNoteBrush = new(static () =>
    {
        var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString("#6498B2"));
        brush.Freeze();
        return brush;
    });

    /// <summary>
    /// WPF's predefined Brushes are already frozen and shared process-wide, so these fields are
    /// those same objects; ApplyTheme copies only their Color.
    /// </summary>
    public static readonly SolidColorBrush CurrentTraitsBrush = Brushes.Teal;
    public static readonly SolidColorBrush CustomTraitBrush = Brushes.BlueViolet;
    public static readonly SolidColorBrush MoistureBrush = Brushes.DeepSkyBlue;
    public static readonly SolidColorBrush TestWeightBrush = Brushes.DarkOrange;
    public static readonly SolidColorBrush WeightBrush = Brushes.LimeGreen;
    public static readonly SolidColorBrush FillerPlotBrush = Brushes.IndianRed;
    /// <summary>
    /// Static initializers run in source order, so the Lazy fields above are already set when these
    /// lines run. Reading Value here builds each brush during type initialization rather than on
    /// first use. Moving these lines above the Lazy declarations would make them read a null field.
    /// </summary>
    public static readonly SolidColorBrush PrimaryBrush = LazyPrimaryBrush.Value;
    public static readonly SolidColorBrush SecondaryBrush = LazySecondaryBrush.Value;
    public static readonly SolidColorBrush CombineObservationsBrush = LazyCombineObservationBrush.Value;
    public static readonly SolidColorBrush GrainGageDataBrush = LazyGrainGageDataBrush.Value;
    public static readonly SolidColorBrush QuickNoteBrush = LazyQuickNoteBrush.Value;
    
    public static readonly SolidColorBrush MirusLightGreenBrush = LazyMirusLightGreenBrush.Value;
    public static readonly SolidColorBrush MirusDarkGreenBrush = LazyMirusDarkGreenBrush.Value;
    public static readonly SolidColorBrush MirusLimeGreenBrush = LazyMirusLimeGreenBrush.Value;
    public static readonly SolidColorBrush MirusGrayBrush = LazyMirusGrayBrush.Value;
    
    public MirusMaterialTheme()
    {
        // Sets only the properties the base theme reads; the role brushes are added later in
        // ApplyTheme.
        BaseTheme = MaterialDesignThemes.Wpf.BaseTheme.Light;
        PrimaryColor = PrimaryBrush.Color;
        SecondaryColor = SecondaryBrush.Color;
    }

    protected override void ApplyTheme(Theme theme)
    {
        // The base class applies its Material Design resources before any role key is set below.
        base.ApplyTheme(theme);

        // Each role writes two keys: the role color, and a .Foreground entry that takes one of two
        // BaseThemeColors neutrals, so XAML can pair text with its background by name.
        SetSolidColorBrush(this, "Alta.Brush.Moisture", MoistureBrush.Color);
        SetSolidColorBrush(this, "Alta.Brush.Moisture.Foreground", BaseThemeColors.Neutral900);
        SetSolidColorBrush(this, "Alta.Brush.Weight", WeightBrush.Color);
        SetSolidColorBrush(this, "Alta.Brush.Weight.Foreground", BaseThemeColors.Neutral100);
        SetSolidColorBrush(this, "Alta.Brush.TestWeight", TestWeightBrush.Color);
        SetSolidColorBrush(this, "Alta.Brush.TestWeight.Foreground", BaseThemeColors.Neutral100);
        SetSolidColorBrush(this, "Alta.Brush.CurrentTraits", CurrentTraitsBrush.Color);
        SetSolidColorBrush(this, "Alta.Brush.CurrentTraits.Foreground", BaseThemeColors.Neutral900);
        SetSolidColorBrush(this, "Alta.Brush.CustomTrait", CustomTraitBrush.Color);
        SetSolidColorBrush(this, "Alta.Brush.CustomTrait.Foreground", BaseThemeColors.Neutral900);
        SetSolidColorBrush(this, "Alta.Brush.CombineObservation", CombineObservationsBrush.Color);
        SetSolidColorBrush(this, "Alta.Brush.CombineObservation.Foreground", BaseThemeColors.Neutral900);
        // This key keeps a Brush suffix that its foreground key lacks, so lookups must use each
        // string exactly as written.
        SetSolidColorBrush(this, "Alta.Brush.GrainGageDataBrush", GrainGageDataBrush.Color);
        SetSolidColorBrush(this, "Alta.Brush.GrainGageData.Foreground", BaseThemeColors.Neutral100);
        SetSolidColorBrush(this, "Alta.Brush.QuickNote", QuickNoteBrush.Color);
        SetSolidColorBrush(this, "Alta.Brush.QuickNote.Foreground", BaseThemeColors.Neutral900);
        SetSolidColorBrush(this, "Alta.Brush.FillerPlot", FillerPlotBrush.Color);
        SetSolidColorBrush(this, "Alta.Brush.FillerPlot.Foreground", BaseThemeColors.Neutral900);

        // Mirus Colors
        SetSolidColorBrush(this, "Mirus.Brush.Moisture", MoistureBrush.Color);
        // The role colors and foreground choices repeat under the Mirus prefix, so a reference
        // with either prefix resolves to the same color; a change to a role must be made in both
        // blocks.
        SetSolidColorBrush(this, "Mirus.Brush.Moisture.Foreground", BaseThemeColors.Neutral900);
        SetSolidColorBrush(this, "Mirus.Brush.Weight", WeightBrush.Color);
        SetSolidColorBrush(this, "Mirus.Brush.Weight.Foreground", BaseThemeColors.Neutral100);
        SetSolidColorBrush(this, "Mirus.Brush.TestWeight", TestWeightBrush.Color);
        SetSolidColorBrush(this, "Mirus.Brush.TestWeight.Foreground", BaseThemeColors.Neutral100);
        SetSolidColorBrush(this, "Mirus.Brush.CurrentTraits", CurrentTraitsBrush.Color);
        SetSolidColorBrush(this, "Mirus.Brush.CurrentTraits.Foreground", BaseThemeColors.Neutral900);
        SetSolidColorBrush(this, "Mirus.Brush.CustomTrait", CustomTraitBrush.Color);
        SetSolidColorBrush(this, "Mirus.Brush.CustomTrait.Foreground", BaseThemeColors.Neutral900);
        SetSolidColorBrush(this, "Mirus.Brush.CombineObservation", CombineObservationsBrush.Color);
        SetSolidColorBrush(this, "Mirus.Brush.CombineObservation.Foreground", BaseThemeColors.Neutral900);
        SetSolidColorBrush(this, "Mirus.Brush.GrainGageDataBrush", GrainGageDataBrush.Color);
        SetSolidColorBrush(this, "Mirus.Brush.GrainGageData.Foreground", BaseThemeColors.Neutral100);
        SetSolidColorBrush(this, "Mirus.Brush.QuickNote", QuickNoteBrush.Color);
        SetSolidColorBrush(this, "Mirus.Brush.QuickNote.Foreground", BaseThemeColors.Neutral900);
        SetSolidColorBrush(this, "Mirus.Brush.FillerPlot", FillerPlotBrush.Color);
        SetSolidColorBrush(this, "Mirus.Brush.FillerPlot.Foreground", BaseThemeColors.Neutral900);
        // These four palette brushes get keys only under the Mirus prefix, with no Alta
        // counterpart.
        SetSolidColorBrush(this, "Mirus.Brush.Gray", MirusGrayBrush.Color);
        SetSolidColorBrush(this, "Mirus.Brush.Gray.Foreground", BaseThemeColors.Neutral900);
        SetSolidColorBrush(this, "Mirus.Brush.LightGreen", MirusLightGreenBrush.Color);
        SetSolidColorBrush(this, "Mirus.Brush.LightGreen.Foreground", BaseThemeColors.Neutral100);
        SetSolidColorBrush(this, "Mirus.Brush.DarkGreen", MirusDarkGreenBrush.Color);
        SetSolidColorBrush(this, "Mirus.Brush.DarkGreen.Foreground", BaseThemeColors.Neutral900);
        SetSolidColorBrush(this, "Mirus.Brush.LimeGreen", MirusLimeGreenBrush.Color);
        // LimeGreen and LightGreen take Neutral100 while DarkGreen and Gray take Neutral900, so
        // changing a palette color may also mean changing its foreground neutral.
        SetSolidColorBrush(this, "Mirus.Brush.LimeGreen.Foreground", BaseThemeColors.Neutral100);
    }
}
