// Replacement for IxMilia.Dxf (not served): an AutoCAD colour index (0 = by block, 256 = by layer, 1-255 = palette).
namespace IxMilia.Dxf;

public sealed class DxfColor
{
    private static readonly int[] Palette = BuildPalette();

    private DxfColor(short rawValue)
    {
        RawValue = rawValue;
    }

    public short RawValue { get; }

    public static DxfColor ByBlock => new(0);

    public static DxfColor ByLayer => new(256);

    public bool IsByBlock => RawValue == 0;

    public bool IsByLayer => RawValue == 256;

    public bool IsIndex => RawValue >= 1 && RawValue <= 255;

    public byte Index => IsIndex ? (byte)RawValue : (byte)0;

    public static DxfColor FromIndex(byte index) => new(index);

    public static DxfColor FromRawValue(short value) => new(value);

    /// <summary>
    /// The 24-bit RGB value of a palette colour; by-layer and by-block give 0.
    /// </summary>
    public int ToRGB() => IsIndex ? Palette[RawValue] : 0;

    public override string ToString() => IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : RawValue.ToString();

    private static int[] BuildPalette()
    {
        var palette = new int[256];
        int[] basics = [0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x414141, 0x808080];
        Array.Copy(basics, palette, basics.Length);

        // 10-249: 24 hues 15 degrees apart, each in five shades, full and half saturation.
        double[] shades = [1.0, 0.65, 0.5, 0.3, 0.15];
        for (var index = 10; index <= 249; index++)
        {
            var hue = (index / 10 - 1) * 15.0;
            var value = shades[(index % 10) / 2];
            var saturation = index % 2 == 0 ? 1.0 : 0.5;
            // This computes shades from hue, saturation and value rather than looking up the
            // standard AutoCAD colour table that IxMilia.Dxf uses, so channels can be a step off.
            // For example, index 12 gives 0.65 × 255 = 165.75, which rounds to 166.
            palette[index] = FromHsv(hue, saturation, value);
        }

        // 250-255: greys.
        int[] greys = [0x333333, 0x505050, 0x696969, 0x828282, 0xBEBEBE, 0xFFFFFF];
        Array.Copy(greys, 0, palette, 250, greys.Length);
        return palette;
    }

    private static int FromHsv(double hue, double saturation, double value)
    {
        var c = value * saturation;
        var x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
        var m = value - c;
        var (r, g, b) = hue switch
        {
            < 60 => (c, x, 0.0),
            < 120 => (x, c, 0.0),
            < 180 => (0.0, c, x),
            < 240 => (0.0, x, c),
            < 300 => (x, 0.0, c),
            _ => (c, 0.0, x)
        };
        int Channel(double v) => (int)Math.Round((v + m) * 255);
        return (Channel(r) << 16) | (Channel(g) << 8) | Channel(b);
    }
}
