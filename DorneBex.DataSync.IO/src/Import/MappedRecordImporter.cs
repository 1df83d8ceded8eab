using System.Diagnostics.CodeAnalysis;
using DorneBex.DataSync.Model.Mutable;

namespace DorneBex.DataSync.IO.Import;


/*
 * This class is for mapped records whose source record is an importer, not a record that can return parsed values.
 * So any mapped fields also need to return an importer.
 */
internal sealed class MappedRecordImporter(  
    IRecordImporter sourceRecord,
    ImportableSourceDescriptor importableSourceDescriptor, 
    Dictionary<string, MappedImportableField> mappedFields) 
    : MappedImportableRecord(sourceRecord, importableSourceDescriptor, mappedFields), IRecordImporter
{
    public IRecordImporter SourceRecord { get; } = sourceRecord;

    /// <summary>
    /// The importer is handed this mapped record instead of the field list, so it can see the
    /// mappings; the passed fields are not forwarded.
    /// </summary>
    public Task<MutableRecord> Import(IEnumerable<ImportableField> fields, ImportedRecordTypeMap map,
        ImportMessageHelper messageHelper)
    {
        return SourceRecord.Import(this, map, messageHelper);
    }

    public Task<MutableRecord> Import(MappedImportableRecord mappedRecord, ImportedRecordTypeMap map,
        ImportMessageHelper messageHelper)
    {
        // Nesting mapped importers is rejected, since the source importer would receive a mapped
        // record whose source is itself mapped.
        throw new InvalidOperationException("You shouldn't map a record importer to another mapped record importer");
    }
}
