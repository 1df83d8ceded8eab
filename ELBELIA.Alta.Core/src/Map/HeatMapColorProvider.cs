using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace ELBELIA.Alta.Map;

/// <summary>
/// Generates colors for heat maps.
/// </summary>
public static class HeatMapColorProvider
{
    /// <summary>
    /// Default color ranges.
    /// </summary>
    public const int DEFAULT_COLOR_RANGES = 9;

    /// <summary>
    /// Max number of color ranges.
    /// </summary>
    public const int MAX_COLOR_RANGES = 16;

    /// <summary>
    /// Color used for above maximum values.
    /// </summary>
    public static Color AboveMaximum = Colors.DeepSkyBlue;

    /// <summary>
    /// Color used for below minimum values.
    /// </summary>
    public static Color BelowMinimum = Colors.SaddleBrown;

    /// <summary>
    /// Create colors based on a minimum and maximum.
    /// </summary>
    /// <param name="min">Minimum value.</param>
    /// <param name="max">Maximum value.</param>
    /// <param name="colorRanges">Number of color ranges</param>
    /// <returns>Dictionary of values and colors.</returns>
    public static SortedDictionary<double, Color> CreateColors(double min, double max, int colorRanges = DEFAULT_COLOR_RANGES)
    {
        // Keys are lower bounds of each band; lookups take the colour of the greatest key not
        // above the value, so keys must stay unique and ascending.
        var colors = new SortedDictionary<double, Color>();

        // no range?
        if (colorRanges <= 1)
        {
            // A single range, or zero or a negative count, gives one colour keyed at min with no
            // below or above sentinels.
            colors.Add(min, (Color)ColorConverter.ConvertFromString("#6A5ACD"));
            return colors;
        }

        // Example: min 0, max 90, 9 ranges gives an increment of 10, so bands start at 0, 10, 20
        // and so on up to 80.
        var increment = GetIncrement(min, max, colorRanges);

        // When min equals max every band would share the key min, and the second Add would throw
        // on a duplicate key, so a single colour is returned instead.
        if (Math.Abs(increment - 0) < Double.Epsilon)
        {
            colors.Add(min, (Color)ColorConverter.ConvertFromString("#6A5ACD"));
            return colors;
        }

        // Double.MinValue and Double.MaxValue act as sentinels; ColorDictionary skips them when it
        // works out its own min and max.
        colors.Add(Double.MinValue, BelowMinimum);

        var currentValue = min;
        // Up to nine ranges pick a subset of the nine-colour palette by stepping i; the key still
        // advances by one increment per chosen colour.
        if (colorRanges <= DEFAULT_COLOR_RANGES)
        {
            // use mod to stay between 1 and increment
            var changeMod = 1;
            var start = 0;

            if (colorRanges <= 5)
            {
                // A step of 2 with start 0 takes indices 0, 2, 4, 6, 8, which is five colours for
                // five ranges.
                changeMod = 2;

                if (colorRanges < 3)
                {
                    // A step of 8 takes indices 0 and 8, the two ends of the palette, for two
                    // ranges.
                    changeMod = 8;
                }
                else if (colorRanges == 3)
                {
                    // A step of 4 takes indices 0, 4, 8 for three ranges.
                    changeMod = 4;
                }
                else if (colorRanges == 4)
                {
                    // Starting at 1 with a step of 2 takes indices 1, 3, 5, 7, which is four
                    // colours.
                    start = 1;
                }
            }
            else if (colorRanges < 8)
            {
                // Six or seven ranges start at 1 with a step of 1 and take indices 1 to 8, which
                // is eight colours, so the count of bands does not match colorRanges here.
                start = 1;
            }

            for (var i = start; i < DEFAULT_COLOR_RANGES; currentValue += increment, i += changeMod)
            {
                switch (i)
                {
                    case 0:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#C00000"));
                        break;
                    case 1:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#FF0000"));
                        break;
                    case 2:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#FF6600"));
                        break;
                    case 3:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#FFCC00"));
                        break;
                    case 4:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#FFFF00"));
                        break;
                    case 5:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#CCFF33"));
                        break;
                    case 6:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#66FF33"));
                        break;
                    case 7:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#008000"));
                        break;
                    case 8:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#006600"));
                        break;
                }
            }
        }
        else
        {
            // The palette below lists 15 colours, so even after clamping to 16 the last index adds
            // nothing and at most 15 bands are created.
            if (colorRanges > MAX_COLOR_RANGES)
            {
                colorRanges = MAX_COLOR_RANGES;
            }

            for (var i = 0; i < colorRanges; currentValue += increment, i++)
            {
                switch (i)
                {
                    case 0:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#800000"));
                        break;
                    case 1:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#C00000"));
                        break;
                    case 2:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#FF0000"));
                        break;
                    case 3:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#FF6600"));
                        break;
                    case 4:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#FFCC00"));
                        break;
                    case 5:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#FFFF00"));
                        break;
                    case 6:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#CCFF33"));
                        break;
                    case 7:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#66FF33"));
                        break;
                    case 8:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#16BA16"));
                        break;
                    case 9:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#008000"));
                        break;
                    case 10:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#000080"));
                        break;
                    case 11:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#0033FF"));
                        break;
                    case 12:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#6600FF"));
                        break;
                    case 13:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#AA00FF"));
                        break;
                    case 14:
                        colors.Add(currentValue, (Color)ColorConverter.ConvertFromString("#FF00FF"));
                        break;
                }
            }
        }

        // Added last so it is the largest key; the non-interpolating lookup relies on this to
        // reach the above-maximum colour.
        colors.Add(Double.MaxValue, AboveMaximum);

        return colors;
    }

    /// <summary>
    /// Get a color based on parameters for a heat map.
    /// </summary>
    /// <param name="value">Value.</param>
    /// <param name="min">Minimum value for heat map.</param>
    /// <param name="max">Maximum value for heat map.</param>
    /// <param name="colors">Dictionary of color ranges.</param>
    /// <param name="interpolate">Indicates to blend the colors.</param>
    /// <param name="colorRanges">Number of color ranges</param>
    /// <returns>Color.</returns>
    public static Color GetColor(double value, double min, double max, IDictionary<double, Color> colors, bool interpolate = false, int colorRanges = DEFAULT_COLOR_RANGES)
    {
        // value is NaN return transparent
        if (Double.IsNaN(value))
        {
            return Colors.Transparent;
        }

        // value is below minimum return below minimum color
        if (value < min)
        {
            return BelowMinimum;
        }

        // value is above maximum return above maximum color
        if (value > max)
        {
            return AboveMaximum;
        }

        if (colors == null)
        {
            colors = CreateColors(min, max, colorRanges);
        }

        SortedDictionary<double, Color> orderedColors;
        // Reused when already sorted; any other IDictionary is copied into a new SortedDictionary
        // on every call, which is the costly path.
        if (colors is SortedDictionary<double, Color> tmpOrderedColors)
        {
            orderedColors = tmpOrderedColors;
        }
        else
        {
            orderedColors = new SortedDictionary<double, Color>(colors);
        }

        colors = orderedColors;

        if (!interpolate)
        {
            return GetColor(value, min, max, orderedColors, colorRanges);
        }

        // Uses the default range count, not colorRanges, so band widths here can differ from those
        // used to build the colours.
        var increment = GetIncrement(min, max);

        // check if we are below the minimum
        var minimum = min - increment;

        if (value < minimum)
        {
            return BelowMinimum;
        }

        var lastPair = new KeyValuePair<double, Color>(minimum, BelowMinimum);

        foreach (var pair in orderedColors)
        {
            if (pair.Key > value)
            {
                // Fraction of the way between the previous key and this one, in the range 0 to 1.
                // Example: previous key 10, this key 20, value 15 gives 0.5.
                var percentage = (value - lastPair.Key) / (pair.Key - lastPair.Key);

                var lastColor = lastPair.Value;
                var nextColor = pair.Value;
                Color color;
                // Alpha is forced to 255, so any transparency in the palette is dropped when
                // blending.
                color = Color.FromArgb(255,
                                        Interpolate(lastColor.R, nextColor.R, percentage),
                                        Interpolate(lastColor.G, nextColor.G, percentage),
                                        Interpolate(lastColor.B, nextColor.B, percentage));
                return color;
            }

            if (Math.Abs(pair.Key - value) < Double.Epsilon)
            {
                return pair.Value;
            }

            lastPair = pair;
        }

        // check if we are between the maximum and next interval
        var maximum = colors.Keys.Last();

        if (value > maximum && value < maximum + increment)
        {
            return colors[maximum];
        }

        return AboveMaximum;
    }

    /// <summary>
    /// Get a color without interpolating. This is faster. For best results
    /// create a SortedDictionary instead of a Dictionary.
    /// </summary>
    /// <param name="value">Value.</param>
    /// <param name="min">Minimum value for heat map.</param>
    /// <param name="max">Maximum value for heat map.</param>
    /// <param name="colors">Dictionary of color ranges.</param>
    /// <param name="colorRanges">Number of color ranges</param>
    /// <returns>Color.</returns>
    public static Color GetColor(double value, double min, double max, SortedDictionary<double, Color> colors, int colorRanges = DEFAULT_COLOR_RANGES)
    {
        if (colors == null)
        {
            colors = CreateColors(min, max, colorRanges);
        }

        // value is below minimum
        if (value < min)
        {
            return BelowMinimum;
        }

        // value is above maximum
        if (value > max)
        {
            return AboveMaximum;
        }

        // Stays at below-minimum only when no key is at or below the value, for example when the
        // dictionary has no Double.MinValue entry.
        var color = BelowMinimum;

        // Walks every entry in ascending order and keeps the last key not above the value; this
        // needs sorted order to be correct.
        foreach (var pair in colors)
        {
            if (value >= pair.Key)
            {
                color = pair.Value;
            }
        }

        return color;
    }

    /// <summary>
    /// Get the range increment value.
    /// </summary>
    /// <param name="min">Minimum.</param>
    /// <param name="max">Maximum.</param>
    /// <param name="colorRanges">Number of color ranges</param>
    /// <returns>Increment.</returns>
    public static double GetIncrement(double min, double max, int colorRanges = DEFAULT_COLOR_RANGES) => (max - min) / colorRanges;

    /// <summary>
    /// Get text color for background color using default
    /// color ranges.
    /// </summary>
    /// <param name="value">Value.</param>
    /// <param name="min">Minimum.</param>
    /// <param name="max">Maximum.</param>
    /// <param name="colorRanges">Number of color ranges</param>
    /// <returns>Color.</returns>
    public static Color GetTextColor(double value, double min, double max, int colorRanges = DEFAULT_COLOR_RANGES)
    {
        var range = (max - min) / colorRanges;

        // Black text sits only on the middle bands, with white on the darker ends. Example: 0 to
        // 90 over 9 ranges gives black only for values strictly between 30 and 70.
        if (value > min + 3 * range && value < max - 2 * range)
        {
            return Colors.Black;
        }

        return Colors.White;
    }

    /// <summary>
    /// Get a text color based on a background color.
    /// </summary>
    /// <param name="backgroundColor">Background color.</param>
    /// <returns>Color.</returns>
    public static Color GetTextColor(Color backgroundColor)
    {
        // adjust color for brightness effect
        var color = backgroundColor;
        // Relative luminance from linear scRGB channels using the Rec. 709 weights, giving a
        // result from 0 to 1.
        var activeBrightness = 0.2126 * color.ScR + 0.7152 * color.ScG + 0.0722 * color.ScB;

        if (activeBrightness < 0.45)
        {
            return Colors.White;
        }

        return Colors.Black;
    }

    /// <summary>
    /// Blend colors.
    /// </summary>
    /// <param name="a">A color.</param>
    /// <param name="b">A color.</param>
    /// <param name="p">Percent.</param>
    /// <returns>Color value.</returns>
    public static byte Interpolate(byte a, byte b, double p) => (byte)((a * (1.0 - p)) + (b * p));

    /// <summary>
    /// Create a color dictionary.
    /// </summary>
    /// <param name="colors">Colors.</param>
    /// <param name="interpolate">Interpolate.</param>
    /// <returns>ColorDictionary.</returns>
    public static ColorDictionary ToColorDictionary(this SortedDictionary<double, Color> colors, bool interpolate) => new ColorDictionary(colors, interpolate);

    /// <summary>
    /// Color dictionary for heatmaps.
    /// </summary>
    public class ColorDictionary : IEnumerable<KeyValuePair<double, Color>>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="colors">Colors.</param>
        /// <param name="interpolate">Interpolate.</param>
        public ColorDictionary(IDictionary<double, Color> colors, bool interpolate = false)
        {
            _colors = colors;

            // get min and max values
            var max = Double.MinValue;
            var min = Double.MaxValue;

            // A key of exactly 0 is treated as "no previous key", so a step starting from 0 is not
            // measured.
            var lastKey = 0.0;
            var minIncrement = 0.0;

            var hasMaxValue = false;

            foreach (var color in colors)
            {
                if (!Double.MinValue.Equals(color.Key) && !Double.MaxValue.Equals(color.Key))
                {
                    if (Math.Abs(lastKey - 0) > Double.Epsilon)
                    {
                        // Keeps the gap between the last two real keys seen in enumeration order,
                        // not the smallest gap; for evenly spaced keys these are the same.
                        minIncrement = color.Key - lastKey;
                    }

                    if (color.Key < min)
                    {
                        min = color.Key;
                    }

                    if (color.Key > max)
                    {
                        max = color.Key;
                    }

                    lastKey = color.Key;
                }
                else if (Double.MaxValue.Equals(color.Key))
                {
                    hasMaxValue = true;
                }
            }

            _min = min;
            _max = max;

            if (hasMaxValue)
            {
                // With an above-max sentinel the last band counts as in range up to one band width
                // past its start. Example: keys 0 to 80 in steps of 10 give _max 90.
                _max += minIncrement;
            }

            _interpolate = interpolate;
        }

        /// <summary>
        /// Gets number of color ranges.
        /// </summary>
        public int Count => _colors.Count;

        /// <summary>
        /// Gets color.
        /// </summary>
        /// <param name="value">Value.</param>
        /// <returns>Color.</returns>
        public Color this[double value]
        {
            get
            {
                if (value < _min)
                {
                    return BelowMinimum;
                }

                if (value > _max)
                {
                    return AboveMaximum;
                }

                // The table's own key range is passed, not the min and max it was created with.
                return GetColor(value, _min, _max, _colors, _interpolate);
            }
        }
        private readonly IDictionary<double, Color> _colors;
        private readonly bool _interpolate;
        private readonly double _max;
        private readonly double _min;

        /// <summary>
        /// Gets enumerator.
        /// </summary>
        /// <returns>Enumerator.</returns>
        public IEnumerator<KeyValuePair<double, Color>> GetEnumerator() => _colors.GetEnumerator();

        /// <summary>
        /// Gets enumerator.
        /// </summary>
        /// <returns>Enumerator.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
