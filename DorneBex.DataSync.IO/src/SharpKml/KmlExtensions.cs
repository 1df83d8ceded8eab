/*
 * Converts SharpKml document objects into app model values during import: geometry kind, field
 * data types, feature ids and names, timestamps, colours and style metadata. GetStyleMetaData is
 * the central path: it hands a StyleMetaData record to per-geometry helpers, each returning an
 * updated copy through with-expressions, and then fills a missing fill or stroke from fallbacks.
 * GetId and GetIdOrName write a generated id back onto the feature or schema they read when none
 * exists. The colour helpers treat pure black and pure white as unusable, and ToHex maps a null or
 * black colour to DefaultColor.
 */
using SharpKml.Base;
using SharpKml.Dom;
using System;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DorneBex.DataSync.IO.Import;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.Mvvm;
using NetTopologySuite.Geometries;
using SharpKml.Dom.GX;
using Geometry = SharpKml.Dom.Geometry;
using LineString = SharpKml.Dom.LineString;
using Point = SharpKml.Dom.Point;
using Polygon = SharpKml.Dom.Polygon;

namespace SharpKml;

public static class KmlExtensions
{
    /// <summary>
    /// Fallback colour returned by ToHex for a null or black colour, and used by GetStyleMetaData
    /// when neither a fill nor a stroke was found.
    /// </summary>
    public const string DefaultColor = "#26C6DA";

    /// <summary>
    /// Searches every style for a usable icon colour first, then label, polygon and line colours.
    /// The category order outranks the style order, so a later style's icon colour beats an earlier
    /// style's label colour. Returns null when styles is null or no colour qualifies.
    /// </summary>
    public static Color32? GetColorFromStyle(params Style[]? styles)
    {
        return styles?.FirstOrDefault(s => s.Icon?.Color.IsNotNullOrBlackOrWhite() ?? false)?.Icon.Color ??
               styles?.FirstOrDefault(s => s.Label?.Color.IsNotNullOrBlackOrWhite() ?? false)?.Label.Color ??
               styles?.FirstOrDefault(s => s.Polygon?.Color.IsNotNullOrBlackOrWhite() ?? false)?.Polygon.Color ??
               styles?.FirstOrDefault(s => s.Line?.Color.IsNotNullOrBlackOrWhite() ?? false)?.Line.Color;
    }

    /// <summary>
    /// Returns the primitive kind and whether several geometries are grouped. For a
    /// MultipleGeometry only the first child is inspected, so a point followed by a polygon reports
    /// Point with true, while a single child reports false. Nested groups recurse, and empty groups
    /// or unlisted geometry types give null.
    /// </summary>
    public static (GeoSpatialValueTypes geometryType, bool isMultiGeometry)? GetGeometryDetails(this Geometry geometry)
    {
        switch (geometry)
        {
            case MultipleGeometry multiple when multiple.Geometry.Count == 0:
                return null;

            case MultipleGeometry multiple:
            {
                var details = GetGeometryDetails(multiple.Geometry.First());
                if (!details.HasValue)
                {
                    return default((GeoSpatialValueTypes, bool)?);
                }

                return multiple.Geometry.Count == 1
                    ? (details.Value.Item1, false)
                    : (details.Value.Item1, true);
            }

            case Point _:
                return (GeoSpatialValueTypes.Point, false);

            case Polygon _:
                return (GeoSpatialValueTypes.Polygon, false);

            case LineString _:
                return (GeoSpatialValueTypes.Line, false);

            // A Track is reported with the same Line kind as a LineString.
            case Track _:
                return (GeoSpatialValueTypes.Line, false);

            default:
                return default((GeoSpatialValueTypes, bool)?);
        }
    }

    /// <summary>
    /// Integer type names become Number and floating ones Decimal; any other name, including a null
    /// FieldType, falls back to String.
    /// </summary>
    public static DataType GetDataType(this SimpleField simpleField)
    {
        switch (simpleField.FieldType)
        {
            case "string":
                return DataType.String;

            case "ushort":
            case "int":
            case "uint":
            case "short":
                return DataType.Number;

            case "double":
            case "float":
                return DataType.Decimal;

            case "bool":
                return DataType.Bool;

            default:
                return DataType.String;
        }
    }

    /// <summary>
    /// Reuses the generated-id data entry when present; otherwise it creates ExtendedData if needed
    /// and stores a new id, so a later call on the same feature finds that entry and returns the
    /// same value.
    /// </summary>
    public static string GetId(this Feature feature)
    {
        var d = feature.ExtendedData?.Data?.FirstOrDefault(d => d.Name == ImportableField.GeneratedId.Name);
        if (d != null)
        {
            return d.Value;
        }

        d = new Data { Name = ImportableField.GeneratedId.Name, Value = UintaId.New() };
        feature.ExtendedData ??= new();
        feature.ExtendedData.AddData(d);
        return d.Value;
    }

    /// <summary>
    /// Prefers Id, then Name; when both are null or empty, a new id is written onto the schema
    /// itself. Tags are stripped from whichever value is returned.
    /// </summary>
    public static string GetIdOrName(this Schema schema)
    {
        var value = schema.Id;
        if (string.IsNullOrEmpty(value))
        {
            value = schema.Name;
        }
        if (string.IsNullOrEmpty(value))
        {
            schema.Id = UintaId.New();
            value = schema.Id;
        }

        return StripHtml(value);
    }

    /// <summary>
    /// Falls back from the tag-stripped name to the generated-name data entry, and finally to the
    /// runtime type name, so a placemark with neither yields its class name.
    /// </summary>
    public static string GetName(this Feature feature)
    {
        var name = StripHtml(feature.Name);
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }

        var generatedName = feature.ExtendedData?.Data?.FirstOrDefault(d => d.Name == ImportableField.GeneratedName.Name);
        if (!string.IsNullOrEmpty(generatedName?.Value))
        {
            return generatedName.Value;
        }

        return feature.GetType().Name;
    }

    /// <summary>
    /// Returns null for a null style; otherwise a StyleMetaData whose Color and Stroke are always
    /// filled in by the fallback steps at the end.
    /// </summary>
    public static StyleMetaData? GetStyleMetaData(this Style style, GeoSpatialValueTypes? geometryType = null)
    {
        if (style == null)
        {
            return null; 
        }

        var styleData = StyleMetaData.Empty;
        // With a concrete type, only that type's style is read. Null and MultiGeometry instead probe
        // icon, line and polygon colours in that order, and the first usable one wins.
        if (geometryType != null && geometryType != GeoSpatialValueTypes.MultiGeometry)
        {
            switch (geometryType.Value)
            {
                case GeoSpatialValueTypes.Point:
                    styleData = GetPointStyle(style, styleData);
                    break;
                case GeoSpatialValueTypes.Line:
                    styleData = GetLineStyle(style, styleData);
                    break;
                case GeoSpatialValueTypes.Polygon:
                    styleData = GetPolygonStyle(style, styleData);
                    break;
                default:
                    break;
            }
        }
        else
        {
            if ((style.Icon?.Color.IsNotNullOrBlackOrWhite() ?? false) && styleData.Color == string.Empty)
            {
                styleData = GetPointStyle(style, styleData);
            }

            if ((style.Line?.Color.IsNotNullOrBlackOrWhite() ?? false) && styleData.Color == string.Empty)
            {
                styleData = GetLineStyle(style, styleData);
            }

            // Width is applied even when the line colour was rejected, so a black or white line
            // still contributes its thickness.
            if (style.Line?.Width != null)
            {
                styleData = styleData with { StrokeThickness = style.Line.Width };
            }

            // Every helper overwrites Icon, so whichever helper runs last decides the icon in this
            // branch.
            if ((style.Polygon?.Color.IsNotNullOrBlackOrWhite() ?? false) && styleData.Color == string.Empty)
            {
                styleData = GetPolygonStyle(style, styleData);
            }

            if (geometryType == GeoSpatialValueTypes.MultiGeometry)
            {
                // The multi-geometry result replaces whatever icon the helpers set with this fixed
                // number.
                styleData = styleData with { Icon = 166 };
            }
        }

        // A missing fill takes the stroke, or DefaultColor when there is none; a missing stroke
        // then copies the fill. For example, a stroke of "#FF0000" with no fill gives both the
        // value "#FF0000".
        if (string.IsNullOrEmpty(styleData.Color))
        {
            styleData = styleData with { Color = styleData.Stroke ?? DefaultColor };
        }

        if (styleData.Stroke == null)
        {
            styleData = styleData with { Stroke = styleData.Color };
        }

        if (styleData.Color == "#FFFFFF")
        {
            styleData = styleData with { Color = "#F0F0F0" };
        }

        return styleData;
    }

    /// <summary>
    /// Sets the polygon icon and fill colour and makes the shape transparent when Fill is false.
    /// Stroke colour and width come from the line style only where they are still unset, so values
    /// from an earlier helper win.
    /// </summary>
    private static StyleMetaData GetPolygonStyle(Style style, StyleMetaData styleData)
    {
        styleData = styleData with { Icon = (int)AppIcon.Polygon };
        if (style.Polygon?.Color.IsNotNullOrBlackOrWhite() ?? false)
        {
            styleData = styleData with { Color = style.Polygon?.Color.ToHex() };
        }

        if (style.Polygon?.Fill == false)
        {
            styleData = styleData with { Opacity = 0 };
        }

        if ((style.Line?.Color.IsNotNullOrBlackOrWhite() ?? false) && styleData.Stroke == null)
        {
            styleData = styleData with { Stroke = style.Line?.Color.ToHex() };
        }

        if (style.Line?.Width != null && styleData.StrokeThickness == null)
        {
            styleData = styleData with { StrokeThickness = style.Line?.Width };
        }

        return styleData;
    }

    /// <summary>
    /// A usable line colour becomes both fill and stroke, overwriting earlier values, and any width
    /// overwrites the existing thickness.
    /// </summary>
    private static StyleMetaData GetLineStyle(Style style, StyleMetaData styleData)
    {
        styleData = styleData with { Icon = (int)AppIcon.Line };
        if (style.Line?.Color.IsNotNullOrBlackOrWhite() ?? false)
        {
            styleData = styleData with
            {
                Color = style.Line!.Color!.ToHex(),
                Stroke = style.Line!.Color!.ToHex()
            };
        }

        if (style.Line?.Width != null)
        {
            styleData = styleData with { StrokeThickness = style.Line.Width };
        }

        return styleData;
    }

    /// <summary>
    /// Sets the Map icon, and takes the icon colour only when it is neither black nor white.
    /// </summary>
    private static StyleMetaData GetPointStyle(Style style, StyleMetaData styleData)
    {
        styleData = styleData with { Icon = (int)AppIcon.Map };
        if (style.Icon?.Color.IsNotNullOrBlackOrWhite() ?? false)
        {
            styleData = styleData with { Color = style.Icon?.Color.ToHex() };
        }

        return styleData;
    }

    /// <summary>
    /// Only a Timestamp yields a time; any other time primitive, or none, gives null.
    /// </summary>
    public static DateTime? GetTimestamp(this Feature feature)
    {
        if (feature.Time is Timestamp timestamp)
        {
            return timestamp.When;
        }

        return null;
    }

    /// <summary>
    /// Rejects null, pure black (0,0,0) and pure white (255,255,255). Alpha is never checked, and
    /// any other mix, such as (0,0,1), counts as usable.
    /// </summary>
    public static bool IsNotNullOrBlackOrWhite(this Color32? iconColor)
    {
        if (iconColor == null)
        {
            return false;
        }

        return iconColor?.Red switch
        {
            0 when iconColor?.Green == 0 && iconColor?.Blue == 0 => false,
            255 when iconColor?.Green == 255 && iconColor?.Blue == 255 => false,
            _ => true
        };
    }

    /// <summary>
    /// Removes tags with a non-greedy pattern, then, only when "\n\n" occurs, drops each newline
    /// that directly follows another and trims the result. For example, "a\n\n\nb" becomes "a\nb".
    /// Text joined by "\r\n\r\n" does not contain "\n\n", so it is left untouched.
    /// </summary>
    public static string? StripHtml(this string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        try
        {
            // If the regex throws, the text keeps its tags and processing continues.
            value = Regex.Replace(value, "<.*?>", string.Empty);
        }
        catch
        {
            // ignored
        }

        if (value.Contains("\n\n"))
        {
            var sb = new StringBuilder();

            var last = '\0';
            foreach (var c in value)
            {
                if (!(c == '\n' && last == '\n'))
                {
                    sb.Append(c);
                }

                last = c;
            }

            return sb.ToString().Trim();
        }

        return value;
    }

    /// <summary>
    /// Formats red, green and blue as "#RRGGBB" and drops alpha, so (255,128,0) gives "#FF8000"; a
    /// null or black colour returns DefaultColor instead.
    /// </summary>
    public static string ToHex(this Color32? color)
    {
        string? hex = null;

        if (color != null)
        {
            if (!(color.Value.Red == 0 && color.Value.Green == 0 && color.Value.Blue == 0))
            {
                hex = "#" +
                      color.Value.Red.ToString("X2") +
                      color.Value.Green.ToString("X2") +
                      color.Value.Blue.ToString("X2");
            }
        }

        return hex ?? DefaultColor;
    }

    /// <summary>
    /// Builds coordinates in longitude, latitude order and adds Z only where an altitude is
    /// present, so one line can mix 2D and 3D coordinates. An empty collection gives null.
    /// </summary>
    public static NetTopologySuite.Geometries.LineString? ToLineString(this CoordinateCollection coordinateCollection)
    {
        if (coordinateCollection.Count < 1)
        {
            return null;
        }

        return new NetTopologySuite.Geometries.LineString(coordinateCollection.Select(c =>
            c.Altitude == null
                ? new Coordinate(c.Longitude, c.Latitude)
                : new CoordinateZ(c.Longitude, c.Latitude, c.Altitude.Value)).ToArray());
    }
}
