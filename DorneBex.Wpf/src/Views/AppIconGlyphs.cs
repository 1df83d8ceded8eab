using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DorneBex.IconFont;
using DorneBex.Mvvm;

namespace DorneBex.Wpf.Views;

/// <summary>
/// Look-ups AppIconView makes for an icon: its shape, or its glyph before the numeric fallbacks (an
/// empty glyph sends it on to the next font).
/// </summary>
internal static class AppIconGlyphs
{
	/// <summary>
	/// Eltavex glyphs keyed by constant name; an AppIcon of the same name draws that glyph.
	/// </summary>
	private static readonly Dictionary<string, string> EltavexGlyphs = typeof(Eltavex)
		.GetFields(BindingFlags.Public | BindingFlags.Static)
		.Where(field => field.IsLiteral && field.FieldType == typeof(string))
		.ToDictionary(field => field.Name, field => (string)field.GetRawConstantValue()!);

	/// <summary>
	/// The project holds no Material Design Icons code-point table (nor the font), so no icon has a
	/// Material glyph: the result is always empty.
	/// </summary>
	public static string? ToMaterialIconFont(this AppIcon appIcon) => null;

	public static string? ToJunicon(this AppIcon appIcon) =>
		EltavexGlyphs.TryGetValue(appIcon.ToString(), out var glyph) ? glyph : null;

	/// <summary>
	/// The SimpleShape icons run from -1 down, in SimpleShapeType's order from 0 up.
	/// </summary>
	public static bool IsShapeIcon(this AppIcon appIcon) =>
		(int)appIcon < 0 && Enum.IsDefined(typeof(SimpleShapeType), -(int)appIcon - 1);

	public static SimpleShapeType ToShapeType(this AppIcon appIcon) => (SimpleShapeType)(-(int)appIcon - 1);
}
