using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.IO.Import
{
    public sealed partial class ImportableSourceRecordTypeMappingHelper
    {
        /// <summary>
        /// The source fields a trait can take, as MapFieldToTrait builds its mappings: text and
        /// numbers parse from any plain column, dates from text, number or date columns, a point from
        /// decimal or latitude/longitude columns, and other geometry only from a geometry field of the
        /// trait's own kind.
        /// </summary>
        private static IEnumerable<ImportableField> GetMappableFieldsEnumerable(IEnumerable<ImportableField> fields, RecordTypeTrait trait)
        {
            var target = trait.Trait;
            if (!IsTraitDataTypeSupported(target))
            {
                return [];
            }

            return fields.Where(field => target.DataType switch
            {
                DataType.String or DataType.Number => field.DataType is not (DataType.GeoSpatial or DataType.Link or DataType.Blob or DataType.Attachment),
                DataType.DateTime => field.DataType is DataType.DateTime or DataType.String or DataType.Number,
                DataType.GeoSpatial => field is ImportableGeometryField geometryField
                    ? (int)geometryField.GeometryType == target.ValueType
                    : target.ValueType == (int)GeoSpatialValueTypes.Point &&
                      (field.DataType == DataType.Decimal || MappedImportablePoint.MatchesParseableField(field)),
                _ => false
            });
        }
    }
}
