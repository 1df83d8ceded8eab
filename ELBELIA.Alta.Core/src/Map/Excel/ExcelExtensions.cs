/*
 * Extension methods that convert between EPPlus cell styles and System.Drawing alignment and
 * colour values, and set common cell formatting. Each setter changes the given range's style in
 * place and returns the same range, so calls can be chained, as in
 * cell.SetValue(x).SetBackground(c). SetAlignment only writes Left, Center or Right and Top,
 * Center or Bottom, and GetAlignment maps each of those pairs back to the ContentAlignment it came
 * from.
 */
using System;
using System.Drawing;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace ELBELIA.Alta.Map.Excel;

public static class ExcelExtensions
{
    /// <summary>
    /// Folds the two Excel axes into the nine ContentAlignment values. Vertical Bottom gives
    /// Bottom; Center and Distributed give Middle; Top and Justify give Top. Horizontal Left, Fill,
    /// Justify and General give Left; Center, CenterContinuous and Distributed give Center; Right
    /// gives Right. For example, vertical Justify with horizontal Distributed yields TopCenter. An
    /// enum value outside these cases throws ArgumentOutOfRangeException.
    /// </summary>
    public static ContentAlignment GetAlignment(this ExcelRangeBase cell) =>
        cell.Style.VerticalAlignment switch
        {
            ExcelVerticalAlignment.Bottom =>
                cell.Style.HorizontalAlignment switch
                {
                    ExcelHorizontalAlignment.Left or ExcelHorizontalAlignment.Fill => ContentAlignment.BottomLeft,
                    ExcelHorizontalAlignment.Center or ExcelHorizontalAlignment.CenterContinuous =>
                        ContentAlignment.BottomCenter,
                    ExcelHorizontalAlignment.Right => ContentAlignment.BottomRight,
                    ExcelHorizontalAlignment.Justify => ContentAlignment.BottomLeft,
                    ExcelHorizontalAlignment.Distributed => ContentAlignment.BottomCenter,
                    ExcelHorizontalAlignment.General => ContentAlignment.BottomLeft,
                    _ => throw new ArgumentOutOfRangeException()
                },
            ExcelVerticalAlignment.Center or ExcelVerticalAlignment.Distributed => cell.Style.HorizontalAlignment switch
            {
                ExcelHorizontalAlignment.Left or ExcelHorizontalAlignment.Fill => ContentAlignment.MiddleLeft,
                ExcelHorizontalAlignment.Center or ExcelHorizontalAlignment.CenterContinuous =>
                    ContentAlignment.MiddleCenter,
                ExcelHorizontalAlignment.Right => ContentAlignment.MiddleRight,
                ExcelHorizontalAlignment.Justify => ContentAlignment.MiddleLeft,
                ExcelHorizontalAlignment.Distributed => ContentAlignment.MiddleCenter,
                ExcelHorizontalAlignment.General => ContentAlignment.MiddleLeft,
                _ => throw new ArgumentOutOfRangeException()
            },
            ExcelVerticalAlignment.Top or ExcelVerticalAlignment.Justify => cell.Style.HorizontalAlignment switch
            {
                ExcelHorizontalAlignment.Left or ExcelHorizontalAlignment.Fill => ContentAlignment.TopLeft,
                ExcelHorizontalAlignment.Center or ExcelHorizontalAlignment.CenterContinuous => ContentAlignment
                    .TopCenter,
                ExcelHorizontalAlignment.Right => ContentAlignment.TopRight,
                ExcelHorizontalAlignment.Justify => ContentAlignment.TopLeft,
                ExcelHorizontalAlignment.Distributed => ContentAlignment.TopCenter,
                ExcelHorizontalAlignment.General => ContentAlignment.TopLeft,
                _ => throw new ArgumentOutOfRangeException()
            },
            _ => throw new ArgumentOutOfRangeException()
        };

    /// <summary>
    /// Writes both style properties for each of the nine named members, with Middle mapped to
    /// Excel's Center.
    /// </summary>
    public static ExcelRangeBase SetAlignment(this ExcelRangeBase cell, ContentAlignment alignment)
    {
        switch (alignment)
        {
            case ContentAlignment.TopLeft:
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
                break;

            case ContentAlignment.TopCenter:
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
                break;

            case ContentAlignment.TopRight:
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
                break;

            case ContentAlignment.MiddleLeft:
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                break;

            case ContentAlignment.MiddleCenter:
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                break;

            case ContentAlignment.MiddleRight:
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                break;

            case ContentAlignment.BottomLeft:
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Bottom;
                break;

            case ContentAlignment.BottomCenter:
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Bottom;
                break;

            case ContentAlignment.BottomRight:
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Bottom;
                break;

            // Reached by any value that is not one of the nine named members, such as 0 or two
            // members combined with OR. It throws before any style is written, so the cell stays
            // unchanged.
            default:
                throw new ArgumentOutOfRangeException(nameof(alignment));
        }

        return cell;
    }

    /// <summary>
    /// Sets a solid pattern and then the colour. The pattern must come first, because EPPlus does
    /// not accept a background colour while the pattern type is None.
    /// </summary>
    public static ExcelRangeBase SetBackground(this ExcelRangeBase cell, Color color)
    {
        cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
        cell.Style.Fill.BackgroundColor.SetColor(color);

        return cell;
    }

    /// <summary>
    /// Changes only the font colour and leaves the fill and other font settings as they are.
    /// </summary>
    public static ExcelRangeBase SetFontColor(this ExcelRangeBase cell, Color color)
    {
        cell.Style.Font.Color.SetColor(color);

        return cell;
    }

    /// <summary>
    /// Each nullable style argument is applied only when it has a value. Null keeps the cell's
    /// existing setting, while false clears bold or underline. hasTopBorder can add a thin top
    /// border but never removes one. For example, SetValue("Total", 12f, true) writes the text,
    /// size 12 and bold, and leaves underline and borders as they were.
    /// </summary>
    public static ExcelRangeBase SetValue(this ExcelRangeBase cell, object? value, float? fontSize = null, bool? isBold = null, bool? underline = null, bool hasTopBorder = false)
    {
        cell.Value = value;
        if (fontSize.HasValue)
            cell.Style.Font.Size = fontSize.Value;
            
        if (isBold.HasValue)
            cell.Style.Font.Bold = isBold.Value;
            
        if (underline.HasValue)
            cell.Style.Font.UnderLine = underline.Value;

        if (hasTopBorder)
            cell.Style.Border.Top.Style = ExcelBorderStyle.Thin;
        
        return cell;
    }

    /// <summary>
    /// Copies the four 8-bit channels, alpha included, without conversion. For example, a WPF
    /// colour with A=128, R=255, G=0, B=0 becomes the same half-transparent red.
    /// </summary>
    public static Color ToDrawingColor(this System.Windows.Media.Color color)
    {

        return Color.FromArgb(color.A, color.R, color.G, color.B);
    }
}
