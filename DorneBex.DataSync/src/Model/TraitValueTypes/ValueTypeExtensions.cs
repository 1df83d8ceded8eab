/*
 * Decides whether a trait's data type and integer value type form a list. It also gives, for each
 * data type, the value type that represents its list form. Each data type casts the integer to its
 * own value-type enum before comparing, so the same integer means different things per data type.
 */
using System;

namespace DorneBex.DataSync.Model.TraitValueTypes
{
    public static class ValueTypeExtensions
    {
        public static bool IsListTrait(this Trait? trait)
        {
            // A null trait is treated as not a list instead of throwing.
            if (trait is null)
            {
                return false;
            }

            return trait.DataType.IsListTrait(trait.ValueType);
        }

        /// <summary>
        /// A null value type casts to a null enum and compares unequal to every member, so it gives
        /// false for every data type except Attachment.
        /// </summary>
        public static bool IsListTrait(this DataType dataType, int? valueType)
        {
            switch (dataType)
            {
                case DataType.String:
                    {
                        var valueTypeStrings = (StringValueTypes?)valueType;
                        // Six string value types count as lists; any other string value type, or
                        // null, does not.
                        return valueTypeStrings is not null &&
                        (valueTypeStrings == StringValueTypes.List ||
                        valueTypeStrings == StringValueTypes.PickList ||
                        valueTypeStrings == StringValueTypes.ImageAssetList ||
                        valueTypeStrings == StringValueTypes.GlobalList ||
                        valueTypeStrings == StringValueTypes.KeyValueList ||
                        valueTypeStrings == StringValueTypes.RelatedList);
                    }
                case DataType.Number:
                    {
                        var valueTypeNumber = (NumberValueTypes?)valueType;
                        return valueTypeNumber == NumberValueTypes.List;
                    }
                case DataType.Decimal:
                    {
                        var valueTypeNumber = (DecimalValueTypes?)valueType;
                        return valueTypeNumber == DecimalValueTypes.List;
                    }
                case DataType.Bool:
                    {
                        // Bool traits have only the default value type, so they are never lists.
                        return false;
                    }
                case DataType.DateTime:
                    {
                        var valueTypeDateTime = (DateTimeValueTypes?)valueType;
                        return valueTypeDateTime == DateTimeValueTypes.List;
                    }
                case DataType.Blob:
                    {
                        var valueTypeBlob = (BlobValueTypes?)valueType;
                        return valueTypeBlob == BlobValueTypes.List;
                    }
                // Attachments are always lists, whatever the value type, because one trait can
                // hold several files.
                case DataType.Attachment:
                    return true;
                // For geospatial data, the multi-geometry value type plays the role of a list.
                case DataType.GeoSpatial:
                    {
                        var valueTypeGeoSpatial = (GeoSpatialValueTypes?)valueType;
                        return valueTypeGeoSpatial == GeoSpatialValueTypes.MultiGeometry;
                    }
                case DataType.Link:
                    {
                        var valueTypeBlob = (LinkValueTypes?)valueType;
                        return valueTypeBlob == LinkValueTypes.List;
                    }
                // Any data type without a case, such as Logic, is never a list.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps each data type to the value type used for its list form. Bool and Logic map to
        /// their Default value type because they have no list form. GeoSpatial maps to
        /// MultiGeometry and Attachment to Attachments. Any unlisted data type throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static int GetListValueType(this DataType dataType) => dataType switch
        {
            DataType.String => (int)StringValueTypes.List,
            DataType.Number => (int)NumberValueTypes.List,
            DataType.Decimal => (int)DecimalValueTypes.List,
            DataType.Bool => (int)BoolValueTypes.Default,
            DataType.DateTime => (int)DateTimeValueTypes.List,
            DataType.Logic => (int)LogicValueTypes.Default,
            DataType.Link => (int)LinkValueTypes.List,
            DataType.Blob => (int)BlobValueTypes.List,
            DataType.GeoSpatial => (int)GeoSpatialValueTypes.MultiGeometry,
            DataType.Attachment => (int)AttachmentValueTypes.Attachments,
            _ => throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null),
        };
    }
}
