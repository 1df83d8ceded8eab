using System.Collections.Generic;
using System.Linq;
using IxMilia.Dxf;
using IxMilia.Dxf.Entities;

namespace DorneBex.DataSync.IO.Import.Dxf;

/// <summary>
/// Resolves DXF entity colors to hex strings.
/// <para>
/// DXF files encode colors in two ways:
/// 1. True color: Direct 24-bit RGB value packed as an integer (e.g. 0xFF0000 for red).
/// 2. Indexed color (legacy): Single integer 0-255 index into the 256-color AutoCAD palette. Older DXF format; example: &lt;see cref="DxfColor"/&gt;
/// ByLayer means "use the color assigned to this entity's layer" — the layer table stores the actual color, and all
/// entities on that layer defer to it.
/// </para>
/// </summary>
public static class DxfColorResolver
{
	/// <summary>
	/// Opaque orange used when no layer or usable colour is found; only the low 24 bits reach the
	/// output.
	/// </summary>
	private const int DefaultColorArgb = unchecked((int)0xFFFF6D00);

	public static string GetHexColor(DxfEntity entity, DxfFile dxfFile)
	{
		var layerLookup = BuildLayerLookup(dxfFile);
		return GetHexColor(entity, layerLookup);
	}

	public static string GetHexColor(DxfEntity entity, IReadOnlyDictionary<string, DxfLayer> layerLookup)
	{
		// A true colour takes precedence over the indexed or layer colour; zero means unset, so
		// pure black in true colour falls through to the indexed value.
		if (entity.Color24Bit != 0)
		{
			return PackedRgbToHex(entity.Color24Bit);
		}

		DxfColor color = entity.Color;
		if (color.IsByLayer)
		{
			// An entity with no layer name looks up the empty name; a missing layer gives the
			// default colour.
			if (layerLookup.TryGetValue(entity.Layer ?? "", out DxfLayer layer))
			{
				return ArgbToHex(layer.Color.ToRGB());
			}

			return ArgbToHex(DefaultColorArgb);
		}

		if (color.IsIndex)
		{
			return ArgbToHex(color.ToRGB());
		}

		return ArgbToHex(DefaultColorArgb);
	}

	/// <summary>
	/// Layer names must be unique, or ToDictionary throws.
	/// </summary>
	public static IReadOnlyDictionary<string, DxfLayer> BuildLayerLookup(DxfFile dxfFile)
	{
		return dxfFile.Layers.ToDictionary(l => l.Name, l => l);
	}

	private static string PackedRgbToHex(int rgb)
	{
		// Drops any alpha byte: 0xFF00FF00 becomes "#00FF00".
		return $"#{(uint)(rgb & 0xFFFFFF):X6}";
	}

	private static string ArgbToHex(int argb)
	{
		return $"#{(uint)(argb & 0xFFFFFF):X6}";
	}
}
