/*
 * Wraps an importable record with a name-keyed field mapping and a replacement source descriptor.
 * The static factory picks a concrete wrapper by the record's runtime type. The constructor keeps
 * the source record and the mapping, and copies the record's descriptor with only Source changed.
 * Field lookups try the field's name first, then a mapping's target trait. Style requests go
 * straight to the wrapped record.
 */
using DorneBex.DataSync.Model.MetaData;

namespace DorneBex.DataSync.IO.Import;

public abstract class MappedImportableRecord : IImportableRecord
{
    /// <summary>
    /// Used to create a subclass of MappedImportableRecord with the correct type based on the type of record being mapped
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static MappedImportableRecord Create(IImportableRecord record, 
        ImportableSourceDescriptor? importableSourceDescriptor, 
        Dictionary<string, MappedImportableField> mappedFields)
    {
        // A record that implements both interfaces becomes a parsed-field wrapper, because that
        // case is tested first; any other record type throws.
        switch (record)
        {
            case IParsedFieldImportableRecord parsedFieldImportableRecord:
                return new MappedParsedFieldImportableRecord(parsedFieldImportableRecord,
                    importableSourceDescriptor, mappedFields);
            case IRecordImporter recordImporter:
                return new MappedRecordImporter(recordImporter,
                    importableSourceDescriptor, mappedFields);
            default:
                throw new ArgumentOutOfRangeException(nameof(record), "Unexpected importable record type");
        }
    }

    private readonly Dictionary<string, MappedImportableField> _mappedFields;
    public IReadOnlyDictionary<string, MappedImportableField> MappedFields =>  _mappedFields;

    protected MappedImportableRecord(IImportableRecord record,
        ImportableSourceDescriptor? importableSourceDescriptor, Dictionary<string, MappedImportableField> mappedFields)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(mappedFields);

        _sourceRecord = record;
        _mappedFields = mappedFields;
        // This is a 'with' copy, so the wrapped record's own descriptor keeps its original Source;
        // the new Source may be null.
        Descriptor = record.Descriptor with { Source = importableSourceDescriptor };
    }

    public MappedImportableField? TryGetMappedField(ImportableField field)
    {
        _mappedFields.TryGetValue(field.Name, out MappedImportableField? mappedField);
        // Without a name match, this falls back to the first mapping whose target trait equals the
        // field as a trait, and returns null if none matches.
        if (mappedField == null)
            // In some cases, we replace TitleString for Name, so we need to return the mapping for TitleString
            mappedField = _mappedFields
                .Values.FirstOrDefault(f => f.TargetTrait == field.AsTrait());
        return mappedField;
    }

    public ImportableRecordDescriptor Descriptor { get; }
    private readonly IImportableRecord _sourceRecord;

    public Task<StyleMetaData?> GetStyle()
    {
        return _sourceRecord.GetStyle();
    }
}
