/*
 * Presents a wrapped parsed-field record through a field mapping. Each typed getter looks the
 * requested name up in the mapping and, on a hit, asks the mapped field to read its value from the
 * wrapped record. Otherwise it reads the same name directly from the wrapped record. Mapped fields
 * are handed the source record, not this wrapper.
 */
using System.Diagnostics.CodeAnalysis;

namespace DorneBex.DataSync.IO.Import;

public sealed class MappedParsedFieldImportableRecord(
    IParsedFieldImportableRecord record, 
    ImportableSourceDescriptor importableSourceDescriptor, 
    Dictionary<string, MappedImportableField> mappedFields)
    : MappedImportableRecord(record, importableSourceDescriptor, mappedFields), IParsedFieldImportableRecord
{
    /// <summary>
    /// Kept alongside the base class's private copy so the getters can call the typed parsed-field
    /// interface.
    /// </summary>
    public IParsedFieldImportableRecord SourceRecord { get; } = record;

    public Task<ParsedFieldValue<bool>> GetBoolean(string name)
    {
        // Example: for a mapped name, the mapped field's GetBoolean receives the source record; an
        // unmapped name is read under that same name from the source.
        return MappedFields.TryGetValue(name, out MappedImportableField? mappedField) ?
            mappedField.GetBoolean(SourceRecord) : SourceRecord.GetBoolean(name);
    }

    public IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name
        )
    {
        return MappedFields.TryGetValue(name, out MappedImportableField? mappedField) ?
            mappedField.GetDateTime(SourceRecord) : SourceRecord.GetDateTime(name);
    }

    public IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name)
    {
        return MappedFields.TryGetValue(name, out MappedImportableField? mappedField) ?
            mappedField.GetDecimal(SourceRecord) : SourceRecord.GetDecimal(name);
    }

    public IAsyncEnumerable<ImportableGeometry> GetGeometry(string name)
    {
        return MappedFields.TryGetValue(name, out MappedImportableField? mappedField) ?
            mappedField.GetGeometry(SourceRecord) : SourceRecord.GetGeometry(name);
    }

    public IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name)
    {
        return MappedFields.TryGetValue(name, out MappedImportableField? mappedField) ?
            mappedField.GetNumber(SourceRecord) : SourceRecord.GetNumber(name);
    }

    public IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name)
    {
        return MappedFields.TryGetValue(name, out MappedImportableField? mappedField) ?
            mappedField.GetString(SourceRecord) : SourceRecord.GetString(name);
    }
}
