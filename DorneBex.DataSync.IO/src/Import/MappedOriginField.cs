/*
 * A mapped field whose string value is always the origin record's id and name, whatever record is
 * being read. It is built either from an importable field, with the trait derived from that field,
 * or from a trait, in which case an origin field named after the trait and backed by the record
 * becomes its only source field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;

namespace DorneBex.DataSync.IO.Import;

public class MappedOriginField : MappedImportableField
{
    public MappedOriginField(Record originRecord, ImportableField field) 
        : base(field.AsTrait(), [field])
    {
        // The null check runs after the base constructor, so a null record throws only once the
        // base has been built.
        _originRecord = originRecord ?? throw new ArgumentNullException(nameof(originRecord));
    }

    public MappedOriginField(Record originRecord, Trait trait)
        : base(trait, [new ImportableOriginField(trait.Name, originRecord)])
    {
        _originRecord = originRecord ?? throw new ArgumentNullException(nameof(originRecord));
    }

    public Record OriginRecord => _originRecord;

    public override IAsyncEnumerable<ParsedFieldValue<string>?> GetString(IParsedFieldImportableRecord record)
    {
        // Yields exactly one value per call, with Value holding the record's Id and the text form
        // holding its Name.
        return new ParsedFieldValue<string>[]
        {
            new ParsedFieldValue<string>(_originRecord.Id, _originRecord.Name)
        }.ToAsyncEnumerable();
    }

    private readonly Record _originRecord;
}
