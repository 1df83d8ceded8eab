/*
 * Chooses the mapped field type for a trait from its data type, value type and the given source
 * fields, then registers it on the source through MapField. Strings, numbers, decimals and bools
 * map directly, with select lists getting a storage-backed mapping, and dates get a date-time
 * mapping. Geospatial and blob traits become passthroughs or points only when the source fields
 * match, and any trait left without a match is registered as not supported so it still appears
 * among the mapped fields.
 */
using DorneBex.DataSync.IO.Import;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.IO.Import;

public static class MappedImportableSourceExtensions
{
    /// <summary>
    /// Treats the field as a passthrough field. Performs no validation on the data.
    /// </summary>
    public static void MapFieldAsPassthrough(this MappedImportableSource source, ImportableField sourceField)
    {
        source.MapField(new PassThroughMappedImportableField(sourceField));
    }

    public static void MapFieldToTrait(
        this MappedImportableSource source,
        Trait trait,
        params ImportableField[] sourceFields)
    {
        // With no source fields nothing is registered at all, not even a not-supported
        // placeholder.
        if (sourceFields.Length == 0)
            return;

        MappedImportableField? mappedField = null;
        switch (trait.DataType)
        {
            case DataType.Bool:
            case DataType.Number:
            case DataType.Decimal:
            case DataType.String:
                // Handle the case where a select list is mapping to a text (e.g. label) field
                if (trait.DataType == DataType.String && trait.ValueType == (int?)StringValueTypes.SelectList)
                {
                    mappedField = new MappedImportableSelectList(trait, sourceFields, source.Storage);
                }
                else
                {
                    mappedField = new MappedImportableField(trait, sourceFields);
                }
                break;
            case DataType.DateTime:
                mappedField = new MappedImportableDateTime(trait, sourceFields);
                break;
            case DataType.GeoSpatial:
                // Several source fields can only become a point, such as separate coordinate
                // columns; for any other geospatial value type the result stays null and falls
                // through to not supported.
                if (sourceFields.Length > 1)
                {
                    if (trait.ValueType != null &&
                        trait.ValueType == (int)GeoSpatialValueTypes.Point &&
                        (sourceFields.Length > 1 || sourceFields[0].DataType == DataType.Decimal))
                    {
                        // Handle the case where a location is mapping to a decimals or strings (e.g. label) field
                        mappedField = new MappedImportablePoint(trait, () => source.SpatialServices, sourceFields);
                    }
                }
                else if (sourceFields.Length == 1 &&
                    sourceFields[0].DataType == DataType.Decimal)
                {
                    if (trait.ValueType != null &&
                        trait.ValueType == (int)GeoSpatialValueTypes.Point)
                    {
                        // Handle the case where a location is mapping to a decimal field
                        mappedField = new MappedImportablePoint(trait, () => source.SpatialServices, sourceFields);
                    }
                }
                else if (sourceFields.Length == 1 &&
                    sourceFields[0] is ImportableGeometryField importableGeometryField &&
                    importableGeometryField.GeometryType == (GeoSpatialValueTypes?)trait.ValueType ||
                    sourceFields[0].DataType == DataType.GeoSpatial &&
                    sourceFields[0].DataValueType == trait.ValueType)
                {
                    mappedField = new PassThroughMappedImportableField(sourceFields[0], trait);
                }
                break;
            case DataType.Blob:
                // A blob is passed through only from exactly one blob field with the same value
                // type as the trait.
                if (sourceFields.Length == 1 && 
                    sourceFields[0].DataType == DataType.Blob &&
                    sourceFields[0].DataValueType == trait.ValueType)
                {
                    mappedField = new PassThroughMappedImportableField(sourceFields[0], trait); 
                }
                break;
            default:
                break;
        }

        // Any unmatched data type or field combination ends here, for example a GeoSpatial Polygon
        // trait given two decimal fields.
        if (mappedField == null)
            mappedField = new NotSupportedMappedField(trait);

        source.MapField(mappedField);
    }
}
