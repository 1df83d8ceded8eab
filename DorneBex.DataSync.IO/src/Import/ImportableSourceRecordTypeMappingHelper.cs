/*
 * Infers which imported source fields should map to a record type trait by testing the fields
 * against an ordered list of criteria, from origin field and geometry type down to partial name
 * and alias matches. The result keeps the matches of the first criterion that any field meets.
 * Trait names are widened through fixed groups of common header spellings. The class also lists
 * the fields a trait can map to and checks whether any exist.
 */
using TraitValueTypes = DorneBex.DataSync.Model.TraitValueTypes;
using System.Runtime.CompilerServices;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.IO.Import
{
    public sealed partial class ImportableSourceRecordTypeMappingHelper
    {
        /// <summary>
        /// Each group is a set of interchangeable header names. A trait whose name equals any
        /// entry, ignoring case, takes the whole group as aliases. A name found in several groups
        /// takes all of them.
        /// </summary>
        private static readonly string[][] AliasGroups =
        [
            ["email", "e-mail", "e-mail address", "email address", "e-mail display name"],
            ["zip", "postal code"],
            ["phone", "business phone", "home phone", "mobile phone", "phone number", "company main phone", "primary phone"],
            ["address", "business street", "home street"],
            ["city", "business city", "home city"],
            ["state", "business state", "home state"],
            ["area", "polygon", "polygonGeometry"],
            ["line", "lineGeometry"],
            ["point", "pointGeometry", "location"],
        ];

        /// <summary>
        /// Only Number, DateTime, String and GeoSpatial traits count as supported; a null trait is
        /// not.
        /// </summary>
        private static bool IsTraitDataTypeSupported(Trait? trait)
        {
            if (trait == null)
            {
                return false;
            }

            switch (trait.DataType)
            {
                case DataType.Number:
                case DataType.DateTime:
                case DataType.String:
                case DataType.GeoSpatial:
                    return true;
                default:
                    return false;
            }
        }

        public InferredHeaderMapping DetectInferredMapping(IReadOnlyList<ImportableField> fields, RecordTypeTrait trait)
        {
            var traitName = trait.GetTraitName();
            // This is a lazy query, so it is evaluated again each time a criterion predicate reads
            // it. For the trait name "zip", the aliases are "zip" and "postal code".
            var aliases = AliasGroups.Where(a => a.Any(v => traitName.EqualsIgnoreCase(v)))
                .SelectMany(v => v);

            // Criteria list for Importable Fields
            var criteria = new (HeaderMappingInferenceConfidence, Predicate<ImportableField>)[]
            {
                (HeaderMappingInferenceConfidence.IsOrigin, field => field is ImportableOriginField),
                (HeaderMappingInferenceConfidence.MatchesType, field => trait.Trait.DataType == DataType.GeoSpatial && field is ImportableGeometryField geometryField && geometryField.GeometryType == (TraitValueTypes.GeoSpatialValueTypes?)trait.Trait.ValueType),
                (HeaderMappingInferenceConfidence.MatchesName, field => traitName.EqualsIgnoreCase(field.Name)),
                (HeaderMappingInferenceConfidence.MatchesAlias, field => aliases.Any(a => field.Name.EqualsIgnoreCase(a))),
                (HeaderMappingInferenceConfidence.PointGeometry, field => trait.Trait.DataType == DataType.GeoSpatial && trait.Trait.ValueType == (int)TraitValueTypes.GeoSpatialValueTypes.Point && MappedImportablePoint.MatchesParseableField(field)),
                (HeaderMappingInferenceConfidence.DateTime, field => trait.Trait.DataType == DataType.DateTime && MappedImportableDateTime.MatchesParseableField(field)),
                (HeaderMappingInferenceConfidence.ContainsName, field => traitName.ContainsIgnoreCase(field.Name) || field.Name.ContainsIgnoreCase(traitName)),
                (HeaderMappingInferenceConfidence.ContainsAlias, field => aliases.Any(a => field.Name.ContainsIgnoreCase(a) || a.ContainsIgnoreCase(field.Name))),
            };

            // return first semi-successful mapping, otherwise return a failure
            (var confidence, var matches) = criteria.Select((s) =>
            {
                // Every field meeting this criterion is collected, not just the first. Equal pairs
                // are removed by Distinct below.
                List<(HeaderMappingInferenceConfidence, ImportableField)>? list = fields.Where(criterion => s.Item2(criterion)).Select(field => (s.Item1, field)).ToList();

                // An empty list becomes null so that the FirstOrNullable test below skips this
                // criterion and moves on to the next one.
                if (!list.Any())
                {
                    list = null;
                }
                return (s.Item1, list?.Distinct());
            }).FirstOrNullable(static (pair) => { return pair.Item2 != null; }) ?? (HeaderMappingInferenceConfidence.None, null);

            // No criterion matched any field. This includes the case where the field list is
            // empty.
            if (matches == null)
            {
                return InferredHeaderMapping.NoMatch();
            }

            var namedFields = new List<ImportableField>();

            // Fields with a null or empty name are dropped only after the criterion was chosen. A
            // mapping can therefore carry a confidence level while holding no fields.
            foreach ((_, var field) in matches)
            {
                if (!string.IsNullOrEmpty(field.Name))
                {
                    namedFields.Add(field);
                }
            }

            return new InferredHeaderMapping(confidence, namedFields);
        }

        public IReadOnlyList<ImportableField> FindMappableFields(IReadOnlyList<ImportableField> fields, RecordTypeTrait trait)
        {
            // Turns the mappable fields into a list, so the caller gets a fixed snapshot.
            return GetMappableFieldsEnumerable(fields, trait).ToList();
        }

        public bool IsMappingPossible(IReadOnlyCollection<ImportableField> fields, RecordTypeTrait trait)
        {
            // Reads only the first mappable field rather than building the full list.
            return GetMappableFieldsEnumerable(fields, trait).FirstOrDefault() != null;
        }
    }
}
