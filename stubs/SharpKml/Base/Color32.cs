// Replacement for SharpKml.Core (not served): a KML colour, written in the file as aabbggrr hex.
using System.Globalization;

namespace SharpKml.Base;

public readonly struct Color32 : IEquatable<Color32>
{
    public Color32(byte alpha, byte blue, byte green, byte red)
    {
        Alpha = alpha;
        Blue = blue;
        Green = green;
        Red = red;
    }

    public byte Alpha { get; }

    public byte Blue { get; }

    public byte Green { get; }

    public byte Red { get; }

    public static Color32 Parse(string value)
    {
        var text = value.Trim().TrimStart('#');
        // Shorter values are padded on the left, so "ff0000" reads as alpha 0, blue ff.
        text = text.Length > 8 ? text[^8..] : text.PadLeft(8, '0');
        var abgr = uint.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color32((byte)(abgr >> 24), (byte)(abgr >> 16), (byte)(abgr >> 8), (byte)abgr);
    }

    public bool Equals(Color32 other) => Alpha == other.Alpha && Blue == other.Blue && Green == other.Green && Red == other.Red;

    public override bool Equals(object? obj) => obj is Color32 other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Alpha, Blue, Green, Red);

    public static bool operator ==(Color32 left, Color32 right) => left.Equals(right);

    public static bool operator !=(Color32 left, Color32 right) => !left.Equals(right);

    public override string ToString() => $"{Alpha:x2}{Blue:x2}{Green:x2}{Red:x2}";
}
