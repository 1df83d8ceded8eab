/*
 * Maps a trait's data type and value-type number to a localized field-type display name. The
 * DataType overload turns a null value type into 0 and casts it to the enum that matches the data
 * type, then dispatches to that enum's overload. Each enum overload picks a string from the
 * Properties.Resources table. Unmapped values mostly throw ArgumentOutOfRangeException. The
 * decimal overload instead falls back to the plain decimal name, and the string overload formats
 * the unknown value into a template.
 */
using System;
using DorneBex.DataSync.Model;
using TraitValueTypes = DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync;

public static class DisplayValueExtensions
{
    /// <summary>
    /// Delegates to the DataType overload using the trait's own data type and value type.
    /// </summary>
    public static string ToDisplayTypeName(this Trait trait) => ToDisplayTypeName(trait.DataType, trait.ValueType);

    /// <summary>
    /// Example: DataType.DateTime with a valueType of null casts 0 to DateTimeValueTypes and
    /// returns whatever name that enum's overload gives for that member. A data type without an arm
    /// below throws, and the thrown exception carries no parameter name.
    /// </summary>
    public static string ToDisplayTypeName(this DataType dataType, int? valueType)
    {
        return dataType switch
        {
            DataType.String => ((TraitValueTypes.StringValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
            DataType.Number => ((TraitValueTypes.NumberValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
            DataType.Decimal => ((TraitValueTypes.DecimalValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
            DataType.Bool => ((TraitValueTypes.BoolValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
            DataType.DateTime => ((TraitValueTypes.DateTimeValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
            DataType.Logic => ((TraitValueTypes.LogicValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
            DataType.Link => ((TraitValueTypes.LinkValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
            DataType.Blob => ((TraitValueTypes.BlobValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
            DataType.Attachment => ((TraitValueTypes.AttachmentValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
            DataType.GeoSpatial => ((TraitValueTypes.GeoSpatialValueTypes)valueType.GetValueOrDefault()).ToDisplayTypeName(),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Default gets the general geospatial data name and MultiGeometry gets the multiple-features
    /// name. Each of the other named shapes has its own name, and any other value throws.
    /// </summary>
    public static string ToDisplayTypeName(this TraitValueTypes.GeoSpatialValueTypes type)
    {
        return type switch
        {
            TraitValueTypes.GeoSpatialValueTypes.Default => Properties.Resources.FieldType_GeoSpatialData,
            TraitValueTypes.GeoSpatialValueTypes.Point => Properties.Resources.FieldType_GeoPoint,
            TraitValueTypes.GeoSpatialValueTypes.Line => Properties.Resources.FieldType_GeoLine,
            TraitValueTypes.GeoSpatialValueTypes.Polygon => Properties.Resources.FieldType_GeoPolygon,
            TraitValueTypes.GeoSpatialValueTypes.MultiGeometry => Properties.Resources.FieldType_MultipleGeospatialFeatures,
            TraitValueTypes.GeoSpatialValueTypes.Grid => Properties.Resources.FieldType_GeoGrid,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// Default maps to the blob name and List to the blob list name. Anything else throws.
    /// </summary>
    public static string ToDisplayTypeName(this TraitValueTypes.BlobValueTypes type)
    {
        return type switch
        {
            TraitValueTypes.BlobValueTypes.Default => Properties.Resources.FieldType_Blob,
            TraitValueTypes.BlobValueTypes.List => Properties.Resources.FieldType_BlobList,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// Only Attachments is mapped, so any other value throws.
    /// </summary>
    public static string ToDisplayTypeName(this TraitValueTypes.AttachmentValueTypes type)
    {
        return type switch
        {
            TraitValueTypes.AttachmentValueTypes.Attachments => Properties.Resources.FieldType_Attachments,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// Only Default is mapped, so any other value throws.
    /// </summary>
    public static string ToDisplayTypeName(this TraitValueTypes.BoolValueTypes type)
    {
        return type switch
        {
            TraitValueTypes.BoolValueTypes.Default => Properties.Resources.FieldType_Bool,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// This overload never throws. List gets the decimal list name, and every other value,
    /// including one outside the enum, gets the plain decimal name.
    /// </summary>
    public static string ToDisplayTypeName(this TraitValueTypes.DecimalValueTypes type)
    {
        return type switch
        {
            TraitValueTypes.DecimalValueTypes.Default => Properties.Resources.FieldType_Decimal,
            TraitValueTypes.DecimalValueTypes.List => Properties.Resources.FieldType_DecimalList,
            _ => Properties.Resources.FieldType_Decimal
        };
    }

    /// <summary>
    /// Default and List map to relationship names, Subsection is shown with the tab name and
    /// RelatedTable with the related-table name. Other values throw.
    /// </summary>
    public static string ToDisplayTypeName(this TraitValueTypes.LinkValueTypes type)
    {
        return type switch
        {
            TraitValueTypes.LinkValueTypes.Default => Properties.Resources.FieldType_Relationship,
            TraitValueTypes.LinkValueTypes.List => Properties.Resources.FieldType_RelationshipList,
            TraitValueTypes.LinkValueTypes.Subsection => Properties.Resources.FieldType_Tab,
            TraitValueTypes.LinkValueTypes.RelatedTable => Properties.Resources.FieldType_RelatedTable,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// Default maps to the function name and ConditionalLogic to the conditional logic name. Other
    /// values throw.
    /// </summary>
    public static string ToDisplayTypeName(this TraitValueTypes.LogicValueTypes type)
    {
        return type switch
        {
            TraitValueTypes.LogicValueTypes.Default => Properties.Resources.FieldType_Function,
            TraitValueTypes.LogicValueTypes.ConditionalLogic => Properties.Resources.FieldType_ConditionalLogic,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// Default maps to the date-only name, while DateAndTime maps to the date-time name. Each
    /// remaining member has its own name, and unlisted values throw.
    /// </summary>
    public static string ToDisplayTypeName(this TraitValueTypes.DateTimeValueTypes type)
    {
        return type switch
        {
            TraitValueTypes.DateTimeValueTypes.Default => Properties.Resources.FieldType_Date,
            TraitValueTypes.DateTimeValueTypes.List => Properties.Resources.FieldType_DateList,
            TraitValueTypes.DateTimeValueTypes.DateAndTime => Properties.Resources.FieldType_DateTime,
            TraitValueTypes.DateTimeValueTypes.DateRange => Properties.Resources.FieldType_DateRange,
            TraitValueTypes.DateTimeValueTypes.Timespan => Properties.Resources.FieldType_Timespan,
            TraitValueTypes.DateTimeValueTypes.Stopwatch => Properties.Resources.FieldType_Stopwatch,
            TraitValueTypes.DateTimeValueTypes.Alarm => Properties.Resources.FieldType_Alarm,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// Slider, Rating, List and Sequence each have their own name, and Default gets the plain
    /// number name. Other values throw.
    /// </summary>
    public static string ToDisplayTypeName(this TraitValueTypes.NumberValueTypes type)
    {
        return type switch
        {
            TraitValueTypes.NumberValueTypes.Default => Properties.Resources.FieldType_Number,
            TraitValueTypes.NumberValueTypes.Slider => Properties.Resources.FieldType_NumericSlider,
            TraitValueTypes.NumberValueTypes.Rating => Properties.Resources.FieldType_Rating,
            TraitValueTypes.NumberValueTypes.List => Properties.Resources.FieldType_NumericList,
            TraitValueTypes.NumberValueTypes.Sequence => Properties.Resources.FieldType_SequenceNumber,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// This overload never throws. An unlisted value goes into the unknown-type format string
    /// through the enum's ToString. For a value outside the enum, such as 99, ToString yields the
    /// digits "99", so the caller still receives a readable label.
    /// </summary>
    public static string ToDisplayTypeName(this TraitValueTypes.StringValueTypes type)
    {
        return type switch
        {
            TraitValueTypes.StringValueTypes.Default => Properties.Resources.FieldType_Text,
            TraitValueTypes.StringValueTypes.List => Properties.Resources.FieldType_TextList,
            TraitValueTypes.StringValueTypes.ImageAssetList => Properties.Resources.FieldType_ImageList,
            TraitValueTypes.StringValueTypes.PickList => Properties.Resources.FieldType_PickList,
            TraitValueTypes.StringValueTypes.MultilineText => Properties.Resources.FieldType_MultilineText,
            TraitValueTypes.StringValueTypes.Url => Properties.Resources.FieldType_Url,
            TraitValueTypes.StringValueTypes.ReadonlyText => Properties.Resources.FieldType_ReadonlyText,
            TraitValueTypes.StringValueTypes.SelectList => Properties.Resources.FieldType_SelectList,
            TraitValueTypes.StringValueTypes.Checkboxes => Properties.Resources.FieldType_Checkboxes,
            TraitValueTypes.StringValueTypes.NumericText => Properties.Resources.FieldType_NumericText,
            TraitValueTypes.StringValueTypes.RichText => Properties.Resources.FieldType_RichText,
            _ => string.Format(Properties.Resources.FieldType_UnknownStringFormat, type)
        };
    }
}
