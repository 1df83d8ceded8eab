/*
 * Defines named color palettes, including twelve built-in ones that are created on first read of
 * their static property and then reused. Callers fetch a color per trait through the indexer,
 * which falls back to the Default palette or to fixed colors when a color cannot be taken
 * directly. Equality and hashing both work on the string form of each color from ColorExtensions,
 * so palettes with different names or IsLight flags but the same colors compare equal.
 * GetObjectData and the serialization constructor share one key layout: "length" plus one entry
 * per index.
 */
using DorneBex.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;

namespace ELBELIA.Alta
{
    /// <summary>
    /// A named set of colors used to display traits.
    /// </summary>
    [Serializable]
    public class ColorPalette : IEquatable<ColorPalette>
    {
        /// <summary>
        /// Caches for the built-in palettes; each stays null until its static property is first
        /// read, which creates and stores the instance so later reads return the same object.
        /// </summary>
        private static ColorPalette _autumn;
        private static ColorPalette _avoidance;
        private static ColorPalette _bold;
        private static ColorPalette _candy;
        private static ColorPalette _contrasts;
        private static ColorPalette _default;
        private static ColorPalette _elemental;
        private static ColorPalette _garden;
        private static ColorPalette _moon;
        private static ColorPalette _rainbow;
        private static ColorPalette _sassy;
        private static ColorPalette _swimming;
        /// <summary>
        /// Gradient brush behind PaletteBrush, built from Colors on first read and not rebuilt if
        /// Colors is assigned afterwards.
        /// </summary>
        private Brush _brush;

        public ColorPalette()
        {
        }

        /// <summary>
        /// Stores the given array as Colors, so the order of the params list becomes the trait
        /// order: index 0 gets the first color passed.
        /// </summary>
        public ColorPalette(string name, bool isLight, params Color[] colors)
        {
            Colors = colors;
            Name = name;
            IsLight = isLight;
        }

        /// <summary>
        /// Rebuilds only Colors from the keys written by GetObjectData; Name and IsLight keep their
        /// defaults. Invariant-culture keys make index 10 read back as "10" under any culture.
        /// </summary>
        public ColorPalette(SerializationInfo info, StreamingContext context)
        {
            int length = info.GetInt32("length");
            Colors = new Color[length];
            for (int i = 0; i < length; i++)
            {
                string colorString = info.GetString(i.ToString(CultureInfo.InvariantCulture));
                Colors[i] = ColorExtensions.ConvertStringToColor(colorString);
            }
        }

        public static ColorPalette Autumn => _autumn ?? (_autumn = new ColorPalette("8", false,
            ColorExtensions.GetColorFromHexString("332532"),
            ColorExtensions.GetColorFromHexString("644D52"),
            ColorExtensions.GetColorFromHexString("F77A52"),
            ColorExtensions.GetColorFromHexString("FF974F"),
            ColorExtensions.GetColorFromHexString("A49A87")));

        public static ColorPalette Avoidance => _avoidance ?? (_avoidance = new ColorPalette("6", false,
            ColorExtensions.GetColorFromHexString("35203B"),
            ColorExtensions.GetColorFromHexString("911146"),
            ColorExtensions.GetColorFromHexString("CF4A30"),
            ColorExtensions.GetColorFromHexString("ED8C2B"),
            ColorExtensions.GetColorFromHexString("728C1F")));

        public static ColorPalette Bold => _bold ?? (_bold = new ColorPalette("11", false,
            ColorExtensions.GetColorFromHexString("081661"),
            ColorExtensions.GetColorFromHexString("5F49FA"),
            ColorExtensions.GetColorFromHexString("94BDF0"),
            ColorExtensions.GetColorFromHexString("FFDF1F"),
            ColorExtensions.GetColorFromHexString("FA6A1B")));

        /// <summary>
        /// Candy, Garden and Swimming are the only built-in palettes created with IsLight set to
        /// true.
        /// </summary>
        public static ColorPalette Candy => _candy ?? (_candy = new ColorPalette("7", true,
            ColorExtensions.GetColorFromHexString("3FB8AF"),
            ColorExtensions.GetColorFromHexString("FF3D7F"),
            ColorExtensions.GetColorFromHexString("7FC7AF"),
            ColorExtensions.GetColorFromHexString("FF9E9D"),
            ColorExtensions.GetColorFromHexString("DAD8A7")));

        public Color[] Colors { get; set; }

        public static ColorPalette Contrasts => _contrasts ?? (_contrasts = new ColorPalette("10", false,
            ColorExtensions.GetColorFromHexString("811CE8"),
            ColorExtensions.GetColorFromHexString("1F87FF"),
            ColorExtensions.GetColorFromHexString("FF2B4A"),
            ColorExtensions.GetColorFromHexString("E87E1C"),
            ColorExtensions.GetColorFromHexString("4DEB48")));

        public static ColorPalette Default => _default ?? (_default = new ColorPalette("1", false,
            ColorExtensions.GetColorFromHexString("5E0042"),
            ColorExtensions.GetColorFromHexString("8DB500"),
            ColorExtensions.GetColorFromHexString("2C2233"),
            ColorExtensions.GetColorFromHexString("00856A"),
            ColorExtensions.GetColorFromHexString("005869")));

        public static ColorPalette Elemental => _elemental ?? (_elemental = new ColorPalette("5", false,
            ColorExtensions.GetColorFromHexString("E64661"),
            ColorExtensions.GetColorFromHexString("FFA644"),
            ColorExtensions.GetColorFromHexString("998A2F"),
            ColorExtensions.GetColorFromHexString("2C594F"),
            ColorExtensions.GetColorFromHexString("002D40")));

        public static ColorPalette Garden => _garden ?? (_garden = new ColorPalette("4", true,
            ColorExtensions.GetColorFromHexString("96CA2D"),
            ColorExtensions.GetColorFromHexString("7FC6BC"),
            ColorExtensions.GetColorFromHexString("B5E655"),
            ColorExtensions.GetColorFromHexString("4BB5C1"),
            ColorExtensions.GetColorFromHexString("F7CDCB")));

        public bool IsLight { get; set; }

        /// <summary>
        /// With Colors null it asks Default for the same index; an index at or past the end returns
        /// DarkGray, and so does every non-negative index on an empty array; a negative index
        /// returns the first color. For five colors, index 4 gives the fifth color, 5 gives
        /// DarkGray and -1 gives Colors[0].
        /// </summary>
        public Color this[int traitIndex]
        {
            get
            {
                if (Colors == null)
                {
                    return Default[traitIndex];
                }

                if (Colors.Length <= traitIndex)
                {
                    return System.Windows.Media.Colors.DarkGray;
                }

                // Only negative indices reach this branch, because indices at or past the end were
                // already handled above.
                if (traitIndex < 0 || traitIndex >= Colors.Length)
                {
                    return Colors[0];
                }

                return Colors[traitIndex];
            }
        }

        public static ColorPalette Moon => _moon ?? (_moon = new ColorPalette("3", false,
            ColorExtensions.GetColorFromHexString("300040"),
            ColorExtensions.GetColorFromHexString("08297A"),
            ColorExtensions.GetColorFromHexString("9C8142"),
            ColorExtensions.GetColorFromHexString("45BD35"),
            ColorExtensions.GetColorFromHexString("BF2A2A")));

        public string Name { get; set; }

        public Brush PaletteBrush => _brush ?? (_brush = GetPaletteBrush());

        /// <summary>
        /// A new list is built on every read, so callers can change it freely, but its twelve
        /// entries are the shared cached instances in this fixed order.
        /// </summary>
        public static List<ColorPalette> Palettes => new List<ColorPalette>
        {
            Default,
            Sassy,
            Moon,
            Garden,
            Elemental,
            Avoidance,
            Candy,
            Autumn,
            Swimming,
            Contrasts,
            Bold,
            Rainbow
        };

        public static ColorPalette Rainbow => _rainbow ?? (_rainbow = new ColorPalette("12", false,
            ColorExtensions.GetColorFromHexString("D76C7E"),
            ColorExtensions.GetColorFromHexString("0097BD"),
            ColorExtensions.GetColorFromHexString("B1BF36"),
            ColorExtensions.GetColorFromHexString("FED940"),
            ColorExtensions.GetColorFromHexString("D05728")));

        public static ColorPalette Sassy => _sassy ?? (_sassy = new ColorPalette("2", false,
            ColorExtensions.GetColorFromHexString("4E44A6"),
            ColorExtensions.GetColorFromHexString("1C4D17"),
            ColorExtensions.GetColorFromHexString("589950"),
            ColorExtensions.GetColorFromHexString("66574D"),
            ColorExtensions.GetColorFromHexString("E68547")));

        public static ColorPalette Swimming => _swimming ?? (_swimming = new ColorPalette("9", true,
            ColorExtensions.GetColorFromHexString("96CA2D"),
            ColorExtensions.GetColorFromHexString("AEE662"),
            ColorExtensions.GetColorFromHexString("F7DDDB"),
            ColorExtensions.GetColorFromHexString("43C0C1"),
            ColorExtensions.GetColorFromHexString("85C6B8")));

        /// <summary>
        /// Only colors count. Two palettes that both have null Colors are equal, because the static
        /// Equals call below sees two nulls.
        /// </summary>
        public bool Equals(ColorPalette other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Static object.Equals is true when both arrays are the same instance or both are
            // null, which skips the per-color comparison.
            if (Equals(Colors, other.Colors))
            {
                return true;
            }

            if (Colors == null || other.Colors == null || Colors.Length != other.Colors.Length)
            {
                return false;
            }

            // Colors are compared by string form position by position, which is why equal lengths
            // are checked first; one differing position makes the palettes unequal.
            List<string> colors = Colors.Select(ColorExtensions.ConvertColorToString).ToList();
            List<string> otherColors = other.Colors.Select(ColorExtensions.ConvertColorToString).ToList();
            return !colors.Where((t, i) => t != otherColors[i]).Any();
        }

        /// <summary>
        /// Hands the whole string to SerializationHelper.Deserialize with false as its second
        /// argument.
        /// </summary>
        public static ColorPalette FromString(string colorPaletteString)
        {
            return SerializationHelper.Deserialize<ColorPalette>(colorPaletteString, false);
        }

        /// <summary>
        /// Static object.Equals gives true for two nulls and false when only one side is null.
        /// Otherwise it calls the overridden Equals(object).
        /// </summary>
        public static bool operator ==(ColorPalette left, ColorPalette right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ColorPalette left, ColorPalette right)
        {
            return !Equals(left, right);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact runtime type must match, so a derived instance never equals a plain
            // ColorPalette even with the same colors.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((ColorPalette)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the string form of each color, matching how Equals compares palettes.
            if (Colors == null)
            {
                return 0;
            }

            // Each color string's hash is folded in with a factor of 31; for one color with string
            // hash h the result is 17 * 31 + h = 527 + h. Unchecked lets large sums wrap instead
            // of throwing in a checked build.
            int hash = 17;
            foreach (Color color in Colors)
            {
                hash = unchecked(hash * 31 + ColorExtensions.ConvertColorToString(color).GetHashCode());
            }

            return hash;
        }

        /// <summary>
        /// Writes each color string under its invariant-culture index ("0", "1", ...) and then the
        /// count under "length".
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            int index = 0;
            foreach (Color color in Colors)
            {
                info.AddValue(index.ToString(CultureInfo.InvariantCulture), ColorExtensions.ConvertColorToString(color));
                index++;
            }

            info.AddValue("length", Colors.Length);
        }

        /// <summary>
        /// Stops are spaced evenly from offset 0 in steps of 1 / Colors.Length, so five colors sit
        /// at 0, 0.2, 0.4, 0.6 and 0.8. Past the last stop the brush shows the last color up to 1.
        /// </summary>
        private Brush GetPaletteBrush()
        {
            var gradientStops = new GradientStopCollection();
            int index = 0;
            foreach (Color color in Colors)
            {
                gradientStops.Add(new GradientStop(color, (double)index / Colors.Length));
                index++;
            }

            // The points (0,0) and (1,0) run the gradient left to right across the painted area.
            return new LinearGradientBrush(gradientStops, new Point(0d, 0d), new Point(1d, 0d));
        }
    }
}
