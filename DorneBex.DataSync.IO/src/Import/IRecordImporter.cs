/*
 * Lets an importable record build a nullable MutableRecord against a type map, from either a field
 * list or prepared mappings.
 */
using DorneBex.DataSync.Model.Mutable;

namespace DorneBex.DataSync.IO.Import;

internal interface IRecordImporter: IImportableRecord
{
    Task<MutableRecord?> Import(IEnumerable<ImportableField> fields, ImportedRecordTypeMap map, ImportMessageHelper messageHelper);
    Task<MutableRecord?> Import(MappedImportableRecord mappings, ImportedRecordTypeMap map, ImportMessageHelper messageHelper);
}
