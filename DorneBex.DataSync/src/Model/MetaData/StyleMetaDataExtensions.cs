/*
 * Turns style metadata and style option enums into concrete values: a validated line style with a
 * fallback, localized display text from the resource table, scale ratios and stroke thicknesses.
 * Each switch throws ArgumentOutOfRangeException for a value it has no case for, so a new enum
 * member must get a case in every switch that handles its enum.
 */
using DorneBex.DataSync.MetaData;
using DorneBex.DataSync.Properties;
using System;

namespace DorneBex.DataSync.Model.MetaData
{
    public static class StyleMetaDataExtensions
    {
        /// <summary>
        /// Returns the line style defined in the style meta data.
        /// If the style is not set, the given fallback style is used.
        /// </summary>
        /// <param name="styleMetaData"></param>
        /// <param name="fallbackStyle"></param>
        /// <returns></returns>
        public static StrokeStyle GetLineStyle(this StyleMetaData styleMetaData, StrokeStyle fallbackStyle = StrokeStyle.Solid)
        {
            // A missing line style and a stored value that StrokeStyle does not define both return
            // the fallback, which is Solid unless the caller passes another style.
            if (styleMetaData.LineStyle == null || !Enum.IsDefined(typeof(StrokeStyle), styleMetaData.LineStyle.Value))
            {
                return fallbackStyle;
            }

            // Runs only after the IsDefined check above, so the result is always a named
            // StrokeStyle member.
            return (StrokeStyle)Enum.ToObject(typeof(StrokeStyle), styleMetaData.LineStyle.Value);
        }

        /// <summary>
        /// Gets the localized display text
        /// </summary>
        /// <param name="lineStyle"></param>
        /// <returns></returns>
        public static string ToDisplayText(this StrokeStyle lineStyle)
        {
            switch (lineStyle)
            {
                case StrokeStyle.Solid: return Resources.StrokeStyle_Solid;
                case StrokeStyle.Dashed: return Resources.StrokeStyle_Dashed;
                case StrokeStyle.Dotted: return Resources.StrokeStyle_Dotted;
                case StrokeStyle.DotDash: return Resources.StrokeStyle_DotDash;
                default: throw new ArgumentOutOfRangeException(nameof(lineStyle), lineStyle, null);
            }
        }

        public static string ToDisplayText(this ScaleSizeOption option)
        {
            switch (option)
            {
                case ScaleSizeOption.Normal: return Resources.ScaleSize_Normal;
                case ScaleSizeOption.ExtraSmall: return Resources.ScaleSize_ExtraSmall;
                case ScaleSizeOption.Small: return Resources.ScaleSize_Small;
                case ScaleSizeOption.Large: return Resources.ScaleSize_Large;
                case ScaleSizeOption.ExtraLarge: return Resources.ScaleSize_ExtraLarge;
                default: throw new ArgumentOutOfRangeException(nameof(option), option, null);
            }
        }

        public static string ToDisplayText(this StrokeThicknessOption option)
        {
            // Returns the enum member name itself, with no resource lookup, so unlike the other
            // overloads this text is not localized.
            return option.ToString();
        }

        /// <summary>
        /// The ratio is meant as a multiplier: for example, ExtraSmall gives 0.55, so a size of 20
        /// becomes 11, while ExtraLarge doubles it to 40.
        /// </summary>
        public static double ToScaleRatio(this ScaleSizeOption option)
        {
            switch (option)
            {
                case ScaleSizeOption.Normal: return 1d;
                case ScaleSizeOption.ExtraSmall: return 0.55;
                case ScaleSizeOption.Small: return 0.75;
                case ScaleSizeOption.Large: return 1.5;
                case ScaleSizeOption.ExtraLarge: return 2d;
                default: throw new ArgumentOutOfRangeException(nameof(option), option, null);
            }
        }

        public static double? ToStrokeThickness(this StrokeThicknessOption option)
        {
            switch (option)
            {
                // None returns null rather than 0, so callers must treat null as no thickness
                // value.
                case StrokeThicknessOption.None: return null;
                case StrokeThicknessOption.Thin: return 1d;
                case StrokeThicknessOption.Medium: return 1.75;
                case StrokeThicknessOption.Thick: return 3.5;
                default: throw new ArgumentOutOfRangeException(nameof(option), option, null);
            }
        }
    }
}
