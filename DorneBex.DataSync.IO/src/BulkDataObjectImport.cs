/*
 * Groups one batch of import data by kind and totals its items; the importer reads these
 * collections and writes them to storage in a fixed order.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Template;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.DataSync.IO
{
    public sealed record BulkDataObjectImport(IReadOnlyCollection<RecordType> RecordTypes, IReadOnlyCollection<Trait> Traits, IReadOnlyCollection<IReadOnlyCollection<RecordTypeTrait>> RecordTypeTraits, IReadOnlyCollection<MutableRecord> Records, IReadOnlyCollection<TemplateData> TemplateData)
    {
        /// <summary>
        /// Trait sets count by their items, so sets of 4 and 1 add 5, not 2.
        /// </summary>
        public int Count => RecordTypes.Count + Traits.Count + RecordTypeTraits.Sum(c => c.Count) + Records.Count + TemplateData.Count;

        public IReadOnlyList<UintaObject> MissingForeignKeys { get; init; }
    }
}
