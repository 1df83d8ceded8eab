/*
 * Maps resource dictionary keys to typed brush and color accessors, plus extension helpers on
 * FrameworkElement. Constant strings name each resource. The static properties read the matching
 * entry from the application-level dictionary on every access, so a theme dictionary swapped at
 * runtime shows up on the next read, and a missing or mistyped entry gives black rather than an
 * exception. The extension methods resolve through FindResource from a given element, which also
 * sees resources in that element's tree, and they throw when a key is absent. CreateMenuItem uses
 * one of those lookups to tint the icon of the menu entry it builds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorneBex.Mvvm;
using DorneBex.Wpf.Views;

namespace DorneBex.Wpf;

public static class ResourceKeys
{
	#region ResourceKeys

	/// <summary>
	/// XAML dictionaries must use the key's value, not the constant's name. Here they differ, so
	/// the entry is stored under "ActionButtonColor".
	/// </summary>
	public const string ActionThemeBrush = "ActionButtonColor";
	public const string BrightThemeBrush = nameof(BrightThemeBrush);
	public const string DarkestThemeBrushKey = "DarkestThemeBrush";
	public const string DarkThemeBrushKey = "DarkThemeBrush";
	public const string DarkDividerOnSurfaceColorBrushKey = "DarkDividerOnSurfaceColorBrush";
	/// <summary>
	/// nameof yields the property's identifier, so this key is the literal
	/// "DarkDividerOnSurfaceColor". Renaming the property also renames the key and breaks the XAML
	/// entry unless both change together.
	/// </summary>
	public const string DarkDividerOnSurfaceColorKey = nameof(DarkDividerOnSurfaceColor);
	public const string DarkErrorColorBrushKey = "DarkErrorColorBrush";
	public const string DarkErrorColorKey = nameof(DarkErrorColor);
	/// <summary>
	/// Holds the same string as DarkOnSurfaceColorBrushKey, so DarkIconOnSurfaceBrush and
	/// DarkOnSurfaceBrush resolve to one resource.
	/// </summary>
	public const string DarkIconOnSurfaceColorBrushKey = "MaterialDesign.Brush.ColorZone.DarkForeground";
	public const string DarkIconOnSurfaceColorKey = nameof(DarkIconOnSurfaceColor);
	public const string DarkInfoColorBrushKey = "DarkInfoColorBrush";
	public const string DarkInfoColorKey = nameof(DarkInfoColor);
	public const string DarkOnErrorColorBrushKey = "DarkOnErrorColorBrush";
	public const string DarkOnErrorColorKey = nameof(DarkOnErrorColor);
	public const string DarkOnInfoColorBrushKey = "DarkOnInfoColorBrush";
	public const string DarkOnInfoColorKey = nameof(DarkOnInfoColor);
	public const string DarkOnSuccessColorBrushKey = "DarkOnSuccessColorBrush";
	public const string DarkOnSuccessColorKey = nameof(DarkOnSuccessColor);
	public const string DarkOnSurfaceAlternateColorBrushKey = "DarkOnSurfaceAlternateColorBrush";
	public const string DarkOnSurfaceAlternateColorKey = nameof(DarkOnSurfaceAlternateColor);
	public const string DarkOnSurfaceColorBrushKey = "MaterialDesign.Brush.ColorZone.DarkForeground";
	public const string DarkOnSurfaceColorKey = nameof(DarkOnSurfaceColor);
	public const string DarkOnWarningColorBrushKey = "DarkOnWarningColorBrush";
	public const string DarkOnWarningColorKey = nameof(DarkOnWarningColor);
	public const string DarkSuccessColorBrushKey = "DarkSuccessColorBrush";
	public const string DarkSuccessColorKey = nameof(DarkSuccessColor);
	public const string DarkSurfaceAlternateColorBrushKey = "DarkSurfaceAlternateColorBrush";
	public const string DarkSurfaceAlternateColorKey = "DarkSurfaceAlternateColor";
	public const string DarkSurfaceColorBrushKey = "MaterialDesign.Brush.ColorZone.DarkBackground";
	public const string DarkSurfaceColorKey = nameof(DarkSurfaceColor);
	public const string DarkWarningColorBrushKey = "DarkWarningColorBrush";
	public const string DarkWarningColorKey = nameof(DarkWarningColor);
	public const string LightDividerOnSurfaceColorBrushKey = "LightDividerOnSurfaceColorBrush";
	public const string LightDividerOnSurfaceColorKey = nameof(LightDividerOnSurfaceColor);
	public const string LightErrorColorBrushKey = "LightErrorColorBrush";
	public const string LightErrorColorKey = nameof(LightErrorColor);
	public const string LightIconOnSurfaceColorBrushKey = "MaterialDesign.Brush.ColorZone.LightForeground";
	public const string LightIconOnSurfaceColorKey = nameof(LightIconOnSurfaceColor);
	public const string LightInfoColorBrushKey = "LightInfoColorBrush";
	public const string LightInfoColorKey = nameof(LightInfoColor);
	public const string LightOnErrorColorBrushKey = "LightOnErrorColorBrush";
	public const string LightOnErrorColorKey = nameof(LightOnErrorColor);
	public const string LightOnInfoColorBrushKey = "LightOnInfoColorBrush";
	public const string LightOnInfoColorKey = nameof(LightOnInfoColor);
	public const string LightOnSuccessColorBrushKey = "LightOnSuccessColorBrush";
	public const string LightOnSuccessColorKey = nameof(LightOnSuccessColor);
	public const string LightOnSurfaceAlternateColorBrushKey = "LightOnSurfaceAlternateColorBrush";
	public const string LightOnSurfaceAlternateColorKey = nameof(LightOnSurfaceAlternateColor);
	public const string LightOnSurfaceColorBrushKey = "MaterialDesign.Brush.ColorZone.LightForeground";
	public const string LightOnSurfaceColorKey = nameof(LightOnSurfaceColor);
	public const string LightOnWarningColorBrushKey = "LightOnWarningColorBrush";
	public const string LightOnWarningColorKey = nameof(LightOnWarningColor);
	public const string LightSuccessColorBrushKey = "LightSuccessColorBrush";
	public const string LightSuccessColorKey = nameof(LightSuccessColor);
	public const string LightSurfaceAlternateColorBrushKey = "LightSurfaceAlternateColorBrush";
	public const string LightSurfaceAlternateColorKey = "LightSurfaceAlternateColor";
	public const string LightSurfaceColorBrushKey = "MaterialDesign.Brush.ColorZone.LightBackground";
	public const string LightSurfaceColorKey = nameof(LightSurfaceColor);
	public const string LightWarningColorBrushKey = "LightWarningColorBrush";
	public const string LightWarningColorKey = nameof(LightWarningColor);
	public const string MainBackground = nameof(MainBackground);
	public const string ModernButtonStyle = "ModernButton";
	public const string PrimaryColorKey = "MaterialDesign.Brush.Primary.Color";
	public const string PrimaryColorBrushKey = "MaterialDesign.Brush.Primary";
	public const string OnPrimaryColorBrushKey = "MaterialDesign.Brush.Primary.Foreground";
	public const string OnPrimaryColorKey = "MaterialDesign.Brush.Primary.Foreground.Color";
	public const string OnSecondaryColorBrushKey = "MaterialDesign.Brush.Primary.Foreground";
	public const string OnSecondaryColorKey = "MaterialDesign.Brush.Primary.Foreground.Color";
	public const string SecondaryColorBrushKey = "MaterialDesign.Brush.Secondary";
	public const string SecondaryColorBrushDarkKey = "SecondaryColorBrushDark";
	public const string SecondaryColorBrushLightKey = "SecondaryColorBrushLight";
	public const string SecondaryColorDarkKey = "MaterialDesign.Brush.Secondary.Dark.Color";
	public const string SecondaryColorKey = "MaterialDesign.Brush.Secondary.Color";
	public const string SecondaryColorLightKey = "MaterialDesign.Brush.Secondary.Light.Color";
	/// <summary>
	/// "ThemeBrush" is the key GetThemeBrush looks up, which in turn tints the icons built by
	/// CreateMenuItem.
	/// </summary>
	public const string ThemeBrushKey = "ThemeBrush";
	public const string ThemeColor = nameof(ThemeColor);
	public const string ThemeIconBrush = nameof(ThemeIconBrush);

	#endregion

	#region Properties

	/// <summary>
	/// Properties re-read the dictionary on each access instead of caching. The Dark- and
	/// Light-prefixed ones always read their own fixed key, whatever palette is in use.
	/// </summary>
	public static Brush DarkDividerOnSurfaceBrush => GetBrushResource(DarkDividerOnSurfaceColorBrushKey);

	public static Color DarkDividerOnSurfaceColor => GetColorResource(DarkDividerOnSurfaceColorKey);

	public static Brush DarkErrorBrush => GetBrushResource(DarkErrorColorBrushKey);

	public static Color DarkErrorColor => GetColorResource(DarkErrorColorKey);
	public static Brush DarkIconOnSurfaceBrush => GetBrushResource(DarkIconOnSurfaceColorBrushKey);

	public static Color DarkIconOnSurfaceColor => GetColorResource(DarkIconOnSurfaceColorKey);

	public static Brush DarkInfoBrush => GetBrushResource(DarkInfoColorBrushKey);

	public static Color DarkInfoColor => GetColorResource(DarkInfoColorKey);

	public static Brush DarkOnErrorBrush => GetBrushResource(DarkOnErrorColorBrushKey);

	public static Color DarkOnErrorColor => GetColorResource(DarkOnErrorColorKey);

	public static Brush DarkOnInfoBrush => GetBrushResource(DarkOnInfoColorBrushKey);

	public static Color DarkOnInfoColor => GetColorResource(DarkOnInfoColorKey);

	public static Brush DarkOnSuccessBrush => GetBrushResource(DarkOnSuccessColorBrushKey);

	public static Color DarkOnSuccessColor => GetColorResource(DarkOnSuccessColorKey);

	public static Brush DarkOnSurfaceAlternateBrush => GetBrushResource(DarkOnSurfaceAlternateColorBrushKey);

	public static Color DarkOnSurfaceAlternateColor => GetColorResource(DarkOnSurfaceAlternateColorKey);

	public static Brush DarkOnSurfaceBrush => GetBrushResource(DarkOnSurfaceColorBrushKey);

	public static Color DarkOnSurfaceColor => GetColorResource(DarkOnSurfaceColorKey);

	public static Brush DarkOnWarningBrush => GetBrushResource(DarkOnWarningColorBrushKey);

	public static Color DarkOnWarningColor => GetColorResource(DarkOnWarningColorKey);

	public static Brush DarkSuccessBrush => GetBrushResource(DarkSuccessColorBrushKey);

	public static Color DarkSuccessColor => GetColorResource(DarkSuccessColorKey);

	public static Brush DarkSurfaceBrush => GetBrushResource(DarkSurfaceColorBrushKey);

	public static Color DarkSurfaceColor => GetColorResource(DarkSurfaceColorKey);

	public static Brush DarkWarningBrush => GetBrushResource(DarkWarningColorBrushKey);

	public static Color DarkWarningColor => GetColorResource(DarkWarningColorKey);

	/// <summary>
	/// Theme-neutral properties pass both variant keys to GetThemeBrushResource or
	/// GetThemeColorResource and return whatever those helpers resolve. Changing the selection
	/// there changes every such property at once.
	/// </summary>
	public static Brush DividerOnSurfaceBrush => GetThemeBrushResource(LightDividerOnSurfaceColorBrushKey, DarkDividerOnSurfaceColorBrushKey);

	public static Color DividerOnSurfaceColor => GetThemeColorResource(LightDividerOnSurfaceColorKey, DarkDividerOnSurfaceColorKey);

	public static Brush ErrorBrush => GetThemeBrushResource(LightErrorColorBrushKey, DarkErrorColorBrushKey);
	public static Color ErrorColor => GetThemeColorResource(LightErrorColorKey, DarkErrorColorKey);

	public static Brush IconOnSurfaceBrush => GetThemeBrushResource(LightIconOnSurfaceColorBrushKey, DarkIconOnSurfaceColorBrushKey);

	public static Color IconOnSurfaceColor => GetThemeColorResource(LightIconOnSurfaceColorKey, DarkIconOnSurfaceColorKey);

	public static Brush InfoBrush => GetThemeBrushResource(LightInfoColorBrushKey, DarkInfoColorBrushKey);

	public static Color InfoColor => GetThemeColorResource(LightInfoColorKey, DarkInfoColorKey);

	public static Brush LightDividerOnSurfaceBrush => GetBrushResource(LightDividerOnSurfaceColorBrushKey);

	public static Color LightDividerOnSurfaceColor => GetColorResource(LightDividerOnSurfaceColorKey);

	public static Brush LightErrorBrush => GetBrushResource(LightErrorColorBrushKey);

	public static Color LightErrorColor => GetColorResource(LightErrorColorKey);
	public static Brush LightIconOnSurfaceBrush => GetBrushResource(LightIconOnSurfaceColorBrushKey);

	public static Color LightIconOnSurfaceColor => GetColorResource(LightIconOnSurfaceColorKey);

	public static Brush LightInfoBrush => GetBrushResource(LightInfoColorBrushKey);

	public static Color LightInfoColor => GetColorResource(LightInfoColorKey);

	public static Brush LightOnErrorBrush => GetBrushResource(LightOnErrorColorBrushKey);

	public static Color LightOnErrorColor => GetColorResource(LightOnErrorColorKey);

	public static Brush LightOnInfoBrush => GetBrushResource(LightOnInfoColorBrushKey);

	public static Color LightOnInfoColor => GetColorResource(LightOnInfoColorKey);

	public static Brush LightOnSuccessBrush => GetBrushResource(LightOnSuccessColorBrushKey);

	public static Color LightOnSuccessColor => GetColorResource(LightOnSuccessColorKey);

	public static Brush LightOnSurfaceAlternateBrush => GetBrushResource(LightOnSurfaceAlternateColorBrushKey);

	public static Color LightOnSurfaceAlternateColor => GetColorResource(LightOnSurfaceAlternateColorKey);

	public static Brush LightOnSurfaceBrush => GetBrushResource(LightOnSurfaceColorBrushKey);

	public static Color LightOnSurfaceColor => GetColorResource(LightOnSurfaceColorKey);

	public static Brush LightOnWarningBrush => GetBrushResource(LightOnWarningColorBrushKey);

	public static Color LightOnWarningColor => GetColorResource(LightOnWarningColorKey);

	public static Brush LightSuccessBrush => GetBrushResource(LightSuccessColorBrushKey);

	public static Color LightSuccessColor => GetColorResource(LightSuccessColorKey);

	public static Brush LightSurfaceBrush => GetBrushResource(LightSurfaceColorBrushKey);

	public static Color LightSurfaceColor => GetColorResource(LightSurfaceColorKey);

	public static Brush LightWarningBrush => GetBrushResource(LightWarningColorBrushKey);

	public static Color LightWarningColor => GetColorResource(LightWarningColorKey);

	public static Brush OnErrorBrush => GetThemeBrushResource(LightOnErrorColorBrushKey, DarkOnErrorColorBrushKey);

	public static Color OnErrorColor => GetThemeColorResource(LightOnErrorColorKey, DarkOnErrorColorKey);

	public static Brush OnInfoBrush => GetThemeBrushResource(LightOnInfoColorBrushKey, DarkOnInfoColorBrushKey);

	public static Color OnInfoColor => GetThemeColorResource(LightOnInfoColorKey, DarkOnInfoColorKey);

	/// <summary>
	/// Primary, secondary and on-primary values each have a single key with no light and dark pair,
	/// so they follow whichever palette the loaded dictionaries define under that key.
	/// </summary>
	public static Brush OnPrimaryBrush => GetBrushResource(OnPrimaryColorBrushKey);

	public static Color OnPrimaryColor => GetColorResource(OnPrimaryColorKey);

	public static Brush OnSecondaryBrush => GetBrushResource(OnSecondaryColorBrushKey);

	public static Color OnSecondaryColor => GetColorResource(OnSecondaryColorKey);

	public static Brush OnSuccessBrush => GetThemeBrushResource(LightOnSuccessColorBrushKey, DarkOnSuccessColorBrushKey);

	public static Color OnSuccessColor => GetThemeColorResource(LightOnSuccessColorKey, DarkOnSuccessColorKey);

	public static Brush OnSurfaceBrush => GetThemeBrushResource(LightOnSurfaceColorBrushKey, DarkOnSurfaceColorBrushKey);

	public static Color OnSurfaceColor => GetThemeColorResource(LightOnSurfaceColorKey, DarkOnSurfaceColorKey);

	public static Brush OnWarningBrush => GetThemeBrushResource(LightOnWarningColorBrushKey, DarkOnWarningColorBrushKey);

	public static Color OnWarningColor => GetThemeColorResource(LightOnWarningColorKey, DarkOnWarningColorKey);

	public static Brush PrimaryBrush => GetBrushResource(PrimaryColorBrushKey);

	public static Color PrimaryColor => GetColorResource(PrimaryColorKey);

	public static Brush SecondaryBrush => GetBrushResource(SecondaryColorBrushKey);

	public static Brush SecondaryBrushDark => GetBrushResource(SecondaryColorBrushDarkKey);

	public static Brush SecondaryBrushLight => GetBrushResource(SecondaryColorBrushLightKey);

	public static Color SecondaryColor => GetColorResource(SecondaryColorKey);

	public static Color SecondaryColorDark => GetColorResource(SecondaryColorDarkKey);

	public static Color SecondaryColorLight => GetColorResource(SecondaryColorLightKey);

	public static Brush SuccessBrush => GetThemeBrushResource(LightSuccessColorBrushKey, DarkSuccessColorBrushKey);

	public static Color SuccessColor => GetThemeColorResource(LightSuccessColorKey, DarkSuccessColorKey);

	public static Brush SurfaceAlternateBrush => GetThemeBrushResource(LightSurfaceAlternateColorBrushKey, DarkSurfaceAlternateColorBrushKey);

	public static Color SurfaceAlternateColor => GetThemeColorResource(LightSurfaceAlternateColorKey, DarkSurfaceAlternateColorKey);

	public static Brush SurfaceBrush => GetThemeBrushResource(LightSurfaceColorBrushKey, DarkSurfaceColorBrushKey);

	public static Color SurfaceColor => GetThemeColorResource(LightSurfaceColorKey, DarkSurfaceColorKey);

	public static Brush WarningBrush => GetThemeBrushResource(LightWarningColorBrushKey, DarkWarningColorBrushKey);

	public static Color WarningColor => GetThemeColorResource(LightWarningColorKey, DarkWarningColorKey);

	#endregion

	/// <summary>
	/// Builds a MenuItem with a large TextBlock header and an AppIconView icon tinted with
	/// ThemeBrush. The resourceProvider is only the starting point of the search: FindResource
	/// walks up from it through its ancestors to the application, so local overrides can change the
	/// tint. If no ThemeBrush exists anywhere, the call throws rather than falling back.
	/// </summary>
	public static MenuItem CreateMenuItem(this FrameworkElement resourceProvider, string header, AppIcon appIcon, ICommand command)
	{
		// The margin is left 2, top 10, right 10, bottom 10, which keeps the text close to the
		// icon and pads the other sides.
		var textBlock = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center,
			FontSize = 20,
			Margin = new Thickness(2, 10, 10, 10),
			Text = header
		};

		var menuItem = new MenuItem { Header = textBlock };
		// The tint is read once, at creation. The brush object is assigned, not referenced
		// dynamically, so replacing the ThemeBrush resource with a new brush later does not retint
		// this item.
		var content = new AppIconView
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Icon = appIcon,
			IconColor = GetThemeBrush(resourceProvider)
		};

		menuItem.Icon = content;
		menuItem.Command = command;

		return menuItem;
	}

	/// <summary>
	/// FindResource searches the element, its ancestors, then the application and theme
	/// dictionaries, and throws ResourceReferenceKeyNotFoundException when nothing matches. The
	/// direct cast throws InvalidCastException if the entry is not a Brush. Unlike the static
	/// properties, none of these methods fall back to black.
	/// </summary>
	public static Brush GetActionThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(ActionThemeBrush);

	public static Brush GetBrightThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(BrightThemeBrush);

	public static Brush GetDarkestThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(DarkestThemeBrushKey);

	public static Brush GetDarkThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(DarkThemeBrushKey);

	public static Brush GetIconThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(ThemeIconBrush);

	public static Brush GetMainBackgroundBrush(this FrameworkElement element) => (Brush)element.FindResource(MainBackground);

	/// <summary>
	/// The entry stored under "ModernButton" must be a ControlTemplate; a Style stored there makes
	/// this cast throw.
	/// </summary>
	public static ControlTemplate GetModernButtonStyle(this FrameworkElement element) => (ControlTemplate)element.FindResource(ModernButtonStyle);

	public static Brush GetThemeBrush(this FrameworkElement element) => (Brush)element.FindResource(ThemeBrushKey);
	/// <summary>
	/// Reads the entry named by lightKey through GetBrushResource, so it shares that method's
	/// application-level lookup and black fallback.
	/// </summary>
	public static Brush GetThemeBrushResource(string lightKey, string darkKey)
	{
		var brush = GetBrushResource(lightKey);

		return brush;
	}

	/// <summary>
	/// Reads the entry named by lightKey through GetColorResource, with the same lookup and
	/// Colors.Black fallback.
	/// </summary>
	public static Color GetThemeColorResource(string lightKey, string darkKey)
	{
		var color = GetColorResource(lightKey);

		return color;
	}

	/// <summary>
	/// Searches only Application.Current.Resources and its merged dictionaries, not any element's
	/// resources, so overrides placed on a window or control are not visible here.
	/// </summary>
	private static Brush GetBrushResource(string key)
	{
		// Application.Current is null outside a running WPF application, for example in unit
		// tests, and the null-conditional then yields null. A key absent from the dictionary also
		// yields null from the indexer.
		var resource = Application.Current?.Resources[key];

		// A null result, or an entry of another type such as a Color stored under a brush key,
		// both produce Brushes.Black. For example, reading DarkErrorBrush with no
		// "DarkErrorColorBrush" entry gives black instead of an exception.
		return resource is Brush brush ? brush : Brushes.Black;
	}

	private static Color GetColorResource(string key)
	{
		var resource = Application.Current?.Resources[key];

		// Color is a struct, so the pattern test fails both for null and for boxed non-Color
		// entries such as a SolidColorBrush, giving Colors.Black. A brush stored under a color key
		// therefore reads as black rather than as its colour.
		return resource is Color color ? color : Colors.Black;
	}
}
