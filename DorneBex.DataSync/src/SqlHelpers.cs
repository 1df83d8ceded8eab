/*
 * Maps JSON token types and trait data types to SQLite column type names, reads column type names
 * back into a data type and value type, and turns query comparisons into SQL operators. A trait's
 * column type is chosen by ToSqliteDataType(Trait), which either uses the plain DataType switch or
 * goes through the private overload that adds the "_JARRAY" suffix for list traits. ToDataType
 * undoes that suffix by stripping it and calling itself again. Structured values share the "JSON"
 * column type, which never gets the suffix.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.Query;
using DorneBex.DataSync.Model.TraitValueTypes;
using Newtonsoft.Json.Linq;
using SQLite;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DorneBex.DataSync;

internal static class SqlHelpers
{
    /// <summary>
    /// Added to a scalar column type to mark a column that holds a JSON array; ToDataType finds and
    /// strips it ignoring case.
    /// </summary>
    public const string JsonArrayColumnPostFix = "_JARRAY";
    public const string JsonColumn = "JSON";

    /// <summary>
    /// None, Null, Undefined, Raw and Guid have no column type and give an empty string instead of
    /// throwing; only values outside the enum throw.
    /// </summary>
    public static string ToSqlDataType(this JTokenType tokenType)
    {
        return tokenType switch
        {
            JTokenType.None => string.Empty,
            JTokenType.Object => JsonColumn,
            JTokenType.Array => "TEXT_JARRAY",
            JTokenType.Integer => "INTEGER",
            JTokenType.Float => "REAL",
            JTokenType.String => "TEXT",
            JTokenType.Boolean => "BOOLEAN",
            JTokenType.Null => string.Empty,
            JTokenType.Undefined => string.Empty,
            JTokenType.Date => "DATETIME",
            JTokenType.Raw => string.Empty,
            JTokenType.Bytes => "BLOB",
            JTokenType.Guid => string.Empty,
            JTokenType.Uri => "TEXT",
            JTokenType.TimeSpan => "TIME",
            _ => throw new ArgumentOutOfRangeException(nameof(tokenType), tokenType, null),
        };
    }

    public static string ToSqliteDataType(this Trait trait)
    {
        // A Logic trait with the Text value type and a select list that is not multi-select is
        // stored as TEXT. If MetaData or SelectListOptions is null, the property pattern fails and
        // the general rule below applies.
        if (trait is { DataType: DataType.Logic, ValueType: (int)LogicValueTypes.Text, MetaData.SelectListOptions.IsMultiSelect: false })
        {
            // list[string] uses JSON
            return DataType.String.ToSqliteDataType();
        }

        // Only an explicit IsMultiValue of false skips the list check; a null MetaData or a null
        // flag takes the overload that may add the array suffix.
        return trait.MetaData?.IsMultiValue == false ? trait.DataType.ToSqliteDataType() : trait.DataType.ToSqliteDataType(trait.ValueType);
    }

    private static string ToSqliteDataType(this DataType dataType, int? valueType)
    {
        var sqLiteDataType = dataType.ToSqliteDataType();
        // A JSON column already holds structured values and never gets the suffix. For example, a
        // String list becomes "TEXT_JARRAY", while a Logic list stays "JSON".
        if (dataType.IsListTrait(valueType) && sqLiteDataType != JsonColumn)
        {
            return $"{sqLiteDataType}{JsonArrayColumnPostFix}";
        }

        return sqLiteDataType;
    }

    /// <summary>
    /// Logic and Attachment both map to the JSON column type; any unmapped value throws.
    /// </summary>
    public static string ToSqliteDataType(this DataType dataType)
    {
        return dataType switch
        {
            DataType.String => "TEXT",
            DataType.Number => "INTEGER",
            DataType.Decimal => "REAL",
            DataType.Bool => "BOOLEAN",
            DataType.DateTime => "DATETIME",
            DataType.Logic => JsonColumn,
            DataType.Link => "LINK",
            DataType.Blob => "BLOB",
            DataType.GeoSpatial => "GEOMETRY",
            DataType.Attachment => JsonColumn,

            _ => throw new ArgumentOutOfRangeException()
        };
    }

    public static (DataType? DataType, int? ValueType) ToDataType(this string type)
    {
        // The whole name is matched ignoring case. "date" gives DateTime with no value type, while
        // "datetime" adds DateAndTime. For "TEXT_JARRAY", the suffix is stripped and "TEXT" maps
        // to String with a null value type, so the value type comes from GetListValueType on
        // String. Any other name containing "text", such as "mediumtext", falls back to String,
        // and unknown names give a null data type.
        return type.ToLowerInvariant() switch
               {
                   "integer" or "tinyint" or "int" or "bigint" or "smallint" or "mediumint" => (DataType.Number, null),
                   "numeric" or "double" or "double precision" or "real" or "float" => (DataType.Decimal, null),
                   "blob" => (DataType.Blob, null),
                   "boolean" or "bit" or "bool" => (DataType.Bool, null),
                   "date" => (DataType.DateTime, null),
                   "datetime" => (DataType.DateTime, (int)DateTimeValueTypes.DateAndTime),
                   "geometry" or "geom" => (DataType.GeoSpatial, null),
                   "polygon" => (DataType.GeoSpatial, (int)(GeoSpatialValueTypes.Polygon)),
                   "polyline" or "linestring" => (DataType.GeoSpatial, (int)GeoSpatialValueTypes.Line),
                   "point" => (DataType.GeoSpatial, (int)GeoSpatialValueTypes.Point),
                   "multipoint" or "multipolygon" or "multigeometry" or "multipolyline" or "multilinestring" or "geometrycollection" => (DataType.GeoSpatial, (int)GeoSpatialValueTypes.MultiGeometry),
                   "grid" => (DataType.GeoSpatial, (int)(GeoSpatialValueTypes.Grid)),
                   "varchar" or "string" or "text" => (DataType.String, null),
                   "link" => (DataType.Link, null),
                   _ =>
                       type.Contains(JsonArrayColumnPostFix, StringComparison.OrdinalIgnoreCase)
                           ? ToDataType(type.Replace(JsonArrayColumnPostFix, string.Empty, StringComparison.OrdinalIgnoreCase)) is var (returnDt, valueType) 
                             ? (returnDt, valueType ?? returnDt?.GetListValueType())
                             : (null, null)
                           : type.Contains("text", StringComparison.OrdinalIgnoreCase)
                               ? (DataType.String, null)
                               : ((DataType?)null, null)
               };
    }

    public static string ToSqlComparison(this Comparison comparison)
    {
        // Between cannot be expressed as one operator and throws InvalidOperationException;
        // unmapped values throw ArgumentOutOfRangeException.
        return comparison switch
        {
            Comparison.Equal => "=",
            Comparison.GreaterThan => ">",
            Comparison.LessThan => "<",
            Comparison.GreaterThanOrEqual => ">=",
            Comparison.LessThanOrEqual => "<=",
            Comparison.Contains => "like",
            Comparison.DoesNotContain => "not like",
            Comparison.IsNotNullOrEmpty => "is not null",
            Comparison.IsNullOrEmpty => "is null",
            Comparison.NotEqual => "!=",
            Comparison.Between => throw new InvalidOperationException("query cannot be auto generated with 'between' comparison"),
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
