/*
 * Builds a Material Design theme dictionary that layers fixed brand brushes and fixed status,
 * divider and alternation colors over what the base theme applies. ApplyTheme first lets the base
 * class fill the dictionary, then writes every key through SetSolidColorBrush. That helper skips
 * unchanged colors, animates unfrozen brushes and otherwise stores a new frozen brush. Explicit
 * Dark and Light variants are always written, and the unqualified keys such as
 * MaterialDesign.Brush.Error are then taken from the dark or light set according to the effective
 * base theme. MakeSubtle derives the translucent Subtle variants from those same colors.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MaterialDesignColors.ColorManipulation;
using MaterialDesignThemes.Wpf;
using MaterialDesignThemes.Wpf.Themes.Internal;
using Theme = MaterialDesignThemes.Wpf.Theme;

namespace DorneBex.Wpf {
	/// <summary>
	/// The instance is itself the ResourceDictionary: ApplyTheme passes this to SetSolidColorBrush,
	/// so every key written lands in this theme object.
	/// </summary>
	public class JuniperMaterialTheme : CustomColorTheme {

		#region MaterialDesign Brushes

		/// <summary>
		/// White for dark themes and black for light ones, both at alpha 51 of 255 (about 20%
		/// opaque).
		/// </summary>
		private static readonly Color DarkDividerColor = Color.FromArgb(51, 255, 255, 255);
		private static readonly Color LightDividerColor = Color.FromArgb(51, 0, 0, 0);
		/// <summary>
		/// Alpha 22 of 255 is under 9% opaque; each of these is used only for the
		/// Alternation.Subtle key of the matching base theme.
		/// </summary>
		private static readonly Color DarkSubtleAlternationColor = Color.FromArgb(22, 255, 255, 255);
		private static readonly Color LightSubtleAlternationColor = Color.FromArgb(22, 0, 0, 0);
		/// <summary>
		/// Success and error have separate dark and light colors, while WarningColor and InfoColor
		/// serve both variants unchanged.
		/// </summary>
		private static readonly Color DarkSuccessColor = Color.FromArgb(255, 39, 174, 96);
		private static readonly Color LightSuccessColor = Color.FromArgb(255, 0, 200, 83);
		private static readonly Color DarkErrorColor = Color.FromArgb(255, 207, 102, 121);
		private static readonly Color LightErrorColor = Color.FromArgb(255, 176, 0, 32);
		private static readonly Color WarningColor = Color.FromArgb(255, 255, 196, 0);
		private static readonly Color InfoColor = Color.FromArgb(255, 0, 176, 255);

		#endregion

		#region Juniper Brushes

		/// <summary>
		/// Public so other code can use the hex strings directly; each is parsed once by its Lazy
		/// below.
		/// </summary>
		public const string JuniperLightGrayHex = "#888B8D";
		public const string JuniperMediumGrayHex = "#575A61";
		public const string JuniperDarkGrayHex = "#343B40";
		public const string JuniperOrangeHex = "#CC6600";

		/// <summary>
		/// Each Lazy parses its hex constant with ColorConverter, unboxes the result to Color and
		/// freezes the brush, which makes it immutable and usable from any thread.
		/// </summary>
		private static readonly Lazy<SolidColorBrush> LazyJuniperLightGrayBrush = new (() => {
			var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(JuniperLightGrayHex)!);
			brush.Freeze();
			return brush;
		});


		private static readonly Lazy<SolidColorBrush> LazyJuniperMediumGrayBrush = new (() => {
			var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(JuniperMediumGrayHex)!);
			brush.Freeze();
			return brush;
		});

		private static readonly Lazy<SolidColorBrush> LazyJuniperDarkGrayBrush = new (() => {
			var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(JuniperDarkGrayHex)!);
			brush.Freeze();
			return brush;
		});

		private static readonly Lazy<SolidColorBrush> LazyJuniperOrangeBrush = new (() => {
			var brush = new SolidColorBrush((Color) ColorConverter.ConvertFromString(JuniperOrangeHex)!);
			brush.Freeze();
			return brush;
		});

		/// <summary>
		/// Static initializers run in textual order, so these reads must stay below the Lazy
		/// fields; placed above them, the Lazy fields would still be null and type initialization
		/// would fail. Reading Value here builds all four brushes as soon as the class is
		/// initialized.
		/// </summary>
		public static readonly SolidColorBrush JuniperLightGrayBrush = LazyJuniperLightGrayBrush.Value;
		public static readonly SolidColorBrush JuniperMediumGrayBrush = LazyJuniperMediumGrayBrush.Value;
		public static readonly SolidColorBrush JuniperDarkGrayBrush = LazyJuniperDarkGrayBrush.Value;
		public static readonly SolidColorBrush JuniperOrangeBrush = LazyJuniperOrangeBrush.Value;

		#endregion

		/// <summary>
		/// Order matters: base.ApplyTheme runs first, so every key written below overrides whatever
		/// the base stored under the same key.
		/// </summary>
		protected override void ApplyTheme(Theme theme) {
			base.ApplyTheme(theme);

			#region Juniper Brushes

			// Default colors.
			SetSolidColorBrush(this, "Juniper.Brush.LightGray", JuniperLightGrayBrush.Color); 
			// Every Juniper color gets a paired Foreground key for content drawn on it, here the
			// same neutral for all four.
			SetSolidColorBrush(this, "Juniper.Brush.LightGray.Foreground", BaseThemeColors.Neutral900); 
			SetSolidColorBrush(this, "Juniper.Brush.MediumGray", JuniperMediumGrayBrush.Color); 
			SetSolidColorBrush(this, "Juniper.Brush.MediumGray.Foreground", BaseThemeColors.Neutral900); 
			SetSolidColorBrush(this, "Juniper.Brush.DarkGray", JuniperDarkGrayBrush.Color); 
			SetSolidColorBrush(this, "Juniper.Brush.DarkGray.Foreground", BaseThemeColors.Neutral900); 
			SetSolidColorBrush(this, "Juniper.Brush.Orange", JuniperOrangeBrush.Color); 
			SetSolidColorBrush(this, "Juniper.Brush.Orange.Foreground", BaseThemeColors.Neutral900); 
			
			#endregion

			#region MaterialDesign Fixes (restore defaults)

			// The Dark and Light variants are written unconditionally, so both sets exist
			// whichever base theme is active; only the unqualified keys further down depend on it.
			SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Dark", DarkErrorColor);
			// MakeSubtle keeps the hue and lowers alpha, e.g. DarkErrorColor (255, 207, 102, 121)
			// becomes (90, 207, 102, 121).
			SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Dark.Subtle", MakeSubtle(DarkErrorColor));
			SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Dark.Foreground", BaseThemeColors.Neutral900);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Dark.Subtle.Foreground", BaseThemeColors.Neutral100);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Light", LightErrorColor);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Light.Subtle", MakeSubtle(LightErrorColor));
			SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Light.Foreground", BaseThemeColors.Neutral900);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Light.Subtle.Foreground", BaseThemeColors.Neutral100);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Dark", WarningColor);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Dark.Subtle", MakeSubtle(WarningColor));
			SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Dark.Foreground", BaseThemeColors.Neutral100);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Dark.Subtle.Foreground", BaseThemeColors.Neutral100);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Light", WarningColor);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Light.Subtle", MakeSubtle(WarningColor));
			SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Light.Subtle.Foreground", BaseThemeColors.Neutral100);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Light.Foreground", BaseThemeColors.Neutral100);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Dark", InfoColor);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Dark.Subtle", MakeSubtle(InfoColor));
			SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Dark.Subtle.Foreground", BaseThemeColors.Neutral100);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Dark.Foreground", BaseThemeColors.Neutral900);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Light", InfoColor);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Light.Subtle", MakeSubtle(InfoColor));
			SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Light.Subtle.Foreground", BaseThemeColors.Neutral100);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Light.Foreground", BaseThemeColors.Neutral900);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Dark", DarkSuccessColor);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Dark.Subtle", MakeSubtle(DarkSuccessColor));
			SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Dark.Subtle.Foreground", BaseThemeColors.Neutral100);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Dark.Foreground", BaseThemeColors.Neutral900);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Light", LightSuccessColor);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Light.Subtle", MakeSubtle(LightSuccessColor));
			SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Light.Subtle.Foreground", BaseThemeColors.Neutral100);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Light.Foreground", BaseThemeColors.Neutral900);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Divider.Dark", DarkDividerColor);
			SetSolidColorBrush(this, "MaterialDesign.Brush.Divider.Light", LightDividerColor);

			// An inherited base theme resolves to the system theme.
			var baseTheme = BaseTheme == MaterialDesignThemes.Wpf.BaseTheme.Inherit ? Theme.GetSystemTheme() : BaseTheme;
			// After Inherit has been resolved to the system theme, any result other than Dark
			// takes the else branch.
			if (baseTheme == MaterialDesignThemes.Wpf.BaseTheme.Dark) {
				SetSolidColorBrush(this, "MaterialDesign.Brush.Error", DarkErrorColor);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Subtle", MakeSubtle(DarkErrorColor));
				SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Subtle.Foreground", BaseThemeColors.Neutral100);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Foreground", BaseThemeColors.Neutral900);

				SetSolidColorBrush(this, "MaterialDesign.Brush.Warning", WarningColor);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Subtle", MakeSubtle(WarningColor));
				SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Subtle.Foreground", BaseThemeColors.Neutral100);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Foreground", BaseThemeColors.Neutral100);

				SetSolidColorBrush(this, "MaterialDesign.Brush.Info", InfoColor);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Subtle", MakeSubtle(InfoColor));
				SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Subtle.Foreground", BaseThemeColors.Neutral100);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Foreground", BaseThemeColors.Neutral900);

				SetSolidColorBrush(this, "MaterialDesign.Brush.Success", DarkSuccessColor);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Subtle", MakeSubtle(DarkSuccessColor));
				SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Subtle.Foreground", BaseThemeColors.Neutral100);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Foreground", BaseThemeColors.Neutral900);

				// Alternation is derived from the current theme background, one Lighten step on
				// dark themes and one Darken step on light ones; it reads Color!.Value, so the
				// background color must be set when ApplyTheme runs.
				SetSolidColorBrush(this, "MaterialDesign.Brush.Alternation", theme.Background.Color!.Value.Lighten(1));
				SetSolidColorBrush(this, "MaterialDesign.Brush.Alternation.Subtle", DarkSubtleAlternationColor);

				SetSolidColorBrush(this, "MaterialDesign.Brush.Divider", DarkDividerColor);
			}
			else {
				// Mirror of the dark branch using LightErrorColor and LightSuccessColor; the
				// warning and info colors are identical in both branches.
				SetSolidColorBrush(this, "MaterialDesign.Brush.Error", LightErrorColor);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Subtle", MakeSubtle(LightErrorColor));
				SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Subtle.Foreground", BaseThemeColors.Neutral100);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Error.Foreground", BaseThemeColors.Neutral900);

				SetSolidColorBrush(this, "MaterialDesign.Brush.Warning", WarningColor);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Subtle", MakeSubtle(WarningColor));
				SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Subtle.Foreground", BaseThemeColors.Neutral100);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Warning.Foreground", BaseThemeColors.Neutral100);

				SetSolidColorBrush(this, "MaterialDesign.Brush.Info", InfoColor);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Subtle", MakeSubtle(InfoColor));
				SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Subtle.Foreground", BaseThemeColors.Neutral100);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Info.Foreground", BaseThemeColors.Neutral900);

				SetSolidColorBrush(this, "MaterialDesign.Brush.Success", LightSuccessColor);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Subtle", MakeSubtle(LightSuccessColor));
				SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Subtle.Foreground", BaseThemeColors.Neutral100);
				SetSolidColorBrush(this, "MaterialDesign.Brush.Success.Foreground", BaseThemeColors.Neutral900);

				SetSolidColorBrush(this, "MaterialDesign.Brush.Alternation", theme.Background.Color!.Value.Darken(1));
				SetSolidColorBrush(this, "MaterialDesign.Brush.Alternation.Subtle", LightSubtleAlternationColor);

				SetSolidColorBrush(this, "MaterialDesign.Brush.Divider", LightDividerColor);
			}

			#endregion
		}

		/// <summary>
		/// Writes a color under a key with as little churn as possible. A null dictionary or name
		/// throws ArgumentNullException; a missing key or a value that is not a SolidColorBrush
		/// falls through and is replaced by a new brush.
		/// </summary>
		protected internal static void SetSolidColorBrush(ResourceDictionary sourceDictionary, string name, Color value) {
			if (sourceDictionary == null) {
				throw new ArgumentNullException(nameof(sourceDictionary));
			}

			if (name == null) {
				throw new ArgumentNullException(nameof(name));
			}

			// A matching color returns early, so repeated ApplyTheme calls leave unchanged keys
			// untouched.
			if (sourceDictionary[name] is SolidColorBrush existingBrush) {
				if (existingBrush.Color == value) {
					return;
				}

				// An unfrozen brush is animated in place over 300 ms instead of being replaced, so
				// anything already holding that brush instance sees the transition. Frozen brushes
				// cannot be animated, so they fall through to replacement.
				if (!existingBrush.IsFrozen) {
					var animation = new ColorAnimation {
						From = existingBrush.Color,
						To = value,
						Duration = new Duration(TimeSpan.FromMilliseconds(300))
					};

					existingBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
					return;
				}
			}

			// Brushes stored here are frozen, so a later call on the same key with a different
			// color replaces the entry rather than animating it.
			var solidColorBrush = new SolidColorBrush(value);
			solidColorBrush.Freeze();

			sourceDictionary[name] = solidColorBrush;
		}

		/// <summary>
		/// Color is a struct, so the copy can be changed without touching the static fields; only
		/// alpha is set to 90 of 255 (about 35% opaque) and the RGB channels are kept.
		/// </summary>
		private static Color MakeSubtle(Color color) {
			var subtleColor = color;
			subtleColor.A = 90;
			return subtleColor;
		}
	}
}
