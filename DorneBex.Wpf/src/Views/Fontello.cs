/*
 * Reads the fontello configuration, stored as a UTF-8 JSON resource, into typed objects and a
 * lookup from glyph code to glyph. Both are built on first access and then cached in static
 * fields. AppIconView uses the lookup to tell whether an icon value belongs to the fontello font.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace DorneBex.Wpf.Views;

public static class Fontello
{
	public class Glyph
	{
		public string uid { get; set; }

		public string css { get; set; }

		public int code { get; set; }

		public string src { get; set; }
	}

	public class Root
	{
		public string name { get; set; }

		public string css_prefix_text { get; set; }

		public bool css_use_suffix { get; set; }

		public bool hinting { get; set; }

		public int units_per_em { get; set; }

		public int ascent { get; set; }

		public List<Glyph> glyphs { get; set; }
	}

	private static Root _config;

	private static IReadOnlyDictionary<int, Glyph> _icons;

	public static Root Config => _config ?? (_config = LoadConfig());

	/// <summary>
	/// ToDictionary throws if two glyphs share a code.
	/// </summary>
	public static IReadOnlyDictionary<int, Glyph> Icons =>
		_icons ?? (_icons = Config.glyphs.ToDictionary((Glyph glyph) => glyph.code));

	private static Root LoadConfig()
	{
		var json = Encoding.UTF8.GetString(Properties.Resources.fontello_config);
		return JsonConvert.DeserializeObject<Root>(json);
	}
}
