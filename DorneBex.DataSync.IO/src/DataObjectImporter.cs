/*
 * Writes a bulk import batch to storage inside one outer transaction, in five phases run in order:
 * record types, traits, record type traits, template data, then records. Each phase opens its own
 * inner transaction and reports through its own share of a progress splitter. Each phase checks
 * for cancellation only on the iterations where it reports. The splitter is given this importer as
 * its notifier, and the explicit IProgressNotifier methods merge progress and status into
 * ProgressChanged events. Record types are saved first because the records phase looks record
 * types up in storage by id.
 */
using DorneBex.DataSync.IO.Properties;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Template;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorneBex.DataSync.IO
{
    public class DataObjectImporter : IDataObjectImporter, IProgressNotifier
    {
        /// <summary>
        /// Last reported percentage and status. Each update replaces one of them and resends both,
        /// so every event carries the latest of each. Progress stays null until the first progress
        /// update.
        /// </summary>
        private int? _lastProgress;
        private string _lastStatus;

        public DataObjectImporter(IDataStorage storage, ILogger logger)
        {

            Storage = storage;
            Logger = logger;
            // This token never changes after construction, so the outer transaction in
            // ImportToDatabase always receives CancellationToken.None. The phases pass
            // progressNotifier.CancellationToken instead.
            CancellationToken = CancellationToken.None;
        }

        public ILogger Logger { get; }

        public IDataStorage Storage { get; }

        IDataStorage IDataObjectImporter.Storage => Storage;
        /// <summary>
        /// Set only at the end of the records phase, to the number of records the loop went
        /// through.
        /// </summary>
        public int ImportedRecordCount { get; private set; }

        public event EventHandler<ImportProgressEventArgs> ProgressChanged;

        public async Task ImportToDatabase(BulkDataObjectImport bulkData)
        {
            using (var progressSplitter = new ProgressSplitter(this))
            {
                // Five sub-notifiers, one per phase, indexed in the order the phases run below.
                // The splitter is disposed once the transaction completes.
                var progressUpdaters = Enumerable.Range(0, 5).Select((_) => progressSplitter.Split()).ToList();

                await Storage.DoInTransaction(async (t) =>
                {
                    // Record types must be stored before the records phase, because that phase
                    // replaces inactive record types by looking them up in storage. The record
                    // list is passed in only to warn about types that no record uses.
                    await SaveRecordTypes(bulkData.RecordTypes, progressUpdaters[0], bulkData.Records);
                    await SaveTraits(bulkData.Traits, progressUpdaters[1]);
                    await SaveRecordTypeTraits(bulkData.RecordTypeTraits, progressUpdaters[2]);
                    await SaveTemplateData(bulkData.TemplateData, progressUpdaters[3]);
                    // Records go last, after the types, traits and templates they refer to.
                    await SaveRecords(bulkData.Records, progressUpdaters[4]);
                }, CancellationToken);
            }
        }

        public CancellationToken CancellationToken { get; }

        void IProgressNotifier.UpdateProgress(Progress progress)
        {
            _lastProgress = progress.ProgressPercentage;
            RaiseProgressChanged(new ImportProgressEventArgs(_lastProgress, _lastStatus));
        }

        void IProgressNotifier.UpdateStatus(string status)
        {
            _lastStatus = status;
            RaiseProgressChanged(new ImportProgressEventArgs(_lastProgress, _lastStatus));
        }

        private static int GetPercentage(int i, int total)
        {
            // Truncates toward zero: i = 50 and total = 200 give 25, and i = 199 gives 99, so a
            // phase never reports 100 itself. It is called only inside loops, so total is at least
            // 1.
            return (int)(((double)i / total) * 100);
        }

        protected virtual void RaiseProgressChanged(ImportProgressEventArgs e)
        {
            this.ProgressChanged?.Invoke(this, e);
        }

        private async Task SaveRecords(IReadOnlyCollection<Model.Mutable.MutableRecord> records, IProgressNotifier progressNotifier)
        {
            await Storage.DoInTransaction(async (t) =>
            {
                Logger.LogInformation($"Importing {records.Count} records");

                var i = 0;
                // Reports about once per 1% of items: 250 records give a rate of 2, so records 0,
                // 2, 4 and so on report. With fewer than 200 records the rate is 1 and every
                // record reports. Max keeps the rate from being 0, which would divide by zero in
                // the modulo.
                var updateRate = Math.Max(1, records.Count / 100);
                foreach (var record in records)
                {
                    if (i % updateRate == 0)
                    {
                        // Cancellation is checked only on these reporting iterations.
                        t.ThrowIfCancellationRequested();

                        //final step, actually save records to db
                        var progressStatus = string.Format(Resources.Import_SavingRecords, i + 1, records.Count);
                        Logger.LogDebug(progressStatus);
                        progressNotifier.UpdateStatus(progressStatus);

                        progressNotifier.UpdateProgress(Progress.Determinate(GetPercentage(i, records.Count)));
                    }

                    // An inactive record type on a record is swapped for the stored type with the
                    // same id. If no stored type is found, the record keeps the type it has and a
                    // warning is logged.
                    if (!record.RecordType.IsActive)
                    {

                        var recordType = await Storage.LookupAsync<RecordType>(record.RecordTypeId);

                        if (recordType is not null)
                        {
                            record.RecordType = recordType;
                        }
                        else
                        {
                            Logger.LogWarning("Failed to find an instance of recordType {0} referenced by record {1}", record.RecordTypeId, record.Id);
                        }
                    }

                    // The trait data are copied once here, because both the date fill and the name
                    // fallback below use them.
                    var traitData = record.Data.Values.ToArray();
                    var dateTime = traitData.OfType<Model.Mutable.MutableDateTimeTraitData>().FirstOrDefault();
                    if (dateTime is not null)
                    {
                        // Only a missing date is filled, from the first date-time trait data; a
                        // date that is already set is kept.
                        if (record.Date == default)
                        {
                            record.Date = dateTime.Value;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(record.Name))
                    {
                        record.Name = await record.ToImmutableObject().ComputeRecordName(Storage, Logger);
                        // A computed name counts as not specific enough if it is null, equals the
                        // record type name, or starts with that name followed by " - ".
                        if (record.Name == null || record.Name == record.RecordType.Name || record.Name.StartsWith(record.RecordType.Name + " - "))
                        {
                            //if nothing else, try to glean a name from already-assigned traitdata
                            var bestName = traitData.FirstOrDefault(f => !string.IsNullOrEmpty(f.DisplayText) && f.Trait.Name.ToLowerInvariant().Contains("name"))
                                ?? traitData.FirstOrDefault(f => !string.IsNullOrEmpty(f.DisplayText) && f.Trait.Name.ToLowerInvariant().StartsWith("id"))
                                ?? traitData.FirstOrDefault(f => !string.IsNullOrEmpty(f.DisplayText) && f.Trait.Name.ToLowerInvariant().EndsWith("_id"))
                                ?? traitData.FirstOrDefault(f => !string.IsNullOrEmpty(f.DisplayText) && f.Trait.Name.ToLowerInvariant().Equals("id"));
                            // Trait data are tried in this order: trait name containing "name",
                            // then starting with "id", then ending with "_id", then equal to "id",
                            // and each match needs non-empty display text. The match's text is
                            // used only if it is under 30 characters. Otherwise the generic
                            // computed name is kept, and only a null name falls back to the
                            // 1-based position, so the third record (i = 2) becomes "3".
                            if (bestName != null && bestName.DisplayText?.Length < 30)
                            {
                                record.Name = bestName.DisplayText;
                            }
                            else if (record.Name == null)
                            {
                                record.Name = (i + 1).ToString();
                            }
                        }

                        // The name is non-null here, because each path above that leaves it null
                        // ends in an assignment.
                        record.Name = record.Name.Trim(); //given the way the name was determined, there could be extra spaces that affect its uniqueness
                    }

                    i++;
                    await Storage.Upsert(record.ToImmutableObject());
                }

                ImportedRecordCount = i;
            }, progressNotifier.CancellationToken);
        }

        private async Task SaveRecordTypes(IReadOnlyCollection<RecordType> recordTypes, IProgressNotifier progressNotifier, IReadOnlyCollection<Model.Mutable.MutableRecord> records)
        {
            await Storage.DoInTransaction(async (t) =>
            {
                Logger.LogInformation($"Importing {recordTypes.Count} record types");

                var i = 0;
                var updateRate = Math.Max(1, recordTypes.Count / 100);
                // The status is set once for the whole phase with the total count; inside the loop
                // only the percentage is updated.
                progressNotifier.UpdateStatus(string.Format(Resources.Import_SavingRecordTypes, recordTypes.Count));
                foreach (RecordType recordType in recordTypes)
                {
                    if (i % updateRate == 0)
                    {
                        t.ThrowIfCancellationRequested();
                        progressNotifier.UpdateProgress(Progress.Determinate(GetPercentage(i, recordTypes.Count)));
                    }

                    // A type that no record uses is logged: at debug level if another type in the
                    // batch names it as its group parent, otherwise as a warning. Either way it is
                    // still saved. Each type scans the whole record list.
                    if (records.All(k => k.RecordType != recordType))
                    {
                        if (recordTypes.Any(f => f.GroupParentId == recordType.Id))
                        {
                            Logger.LogDebug("Although {0} has no data, it does have child record types", 
                                recordType.Name!);
                        } else
                        {
                            Logger.LogWarning("Importing {0} but it has no associated data", recordType.Name!);
                        }

                    }

                    await Storage.Upsert(recordType);
                    i++;
                }
            }, progressNotifier.CancellationToken);
        }

        private async Task SaveTemplateData(IReadOnlyCollection<TemplateData> templateData, IProgressNotifier progressNotifier)
        {
            await Storage.DoInTransaction(async (t) =>
            {
                Logger.LogInformation($"Importing {templateData.Count} TemplateData sets");

                var i = 0;
                var updateRate = Math.Max(1, templateData.Count / 100);
                // As in the record type phase, the status is set once and the loop reports only
                // the percentage.
                progressNotifier.UpdateStatus(string.Format(Resources.Import_SavingTemplateData, templateData.Count));
                foreach (TemplateData recordType in templateData)
                {
                    if (i % updateRate == 0)
                    {
                        t.ThrowIfCancellationRequested();
                        progressNotifier.UpdateProgress(Progress.Determinate(GetPercentage(i, templateData.Count)));
                    }

                    await Storage.Upsert(recordType);

                    i++;
                }
            }, progressNotifier.CancellationToken);
        }

        private async Task SaveRecordTypeTraits(IReadOnlyCollection<IReadOnlyCollection<RecordTypeTrait>> recordTypeSets, IProgressNotifier progressNotifier)
        {
            //field templates
            await Storage.DoInTransaction(async (t) =>
            {
                Logger.LogInformation($"Importing {recordTypeSets.Count} record type trait sets");

                var i = 0;
                // Progress and cancellation are counted per set, not per trait, so all traits of a
                // large set are saved with no check in between.
                var updateRate = Math.Max(1, recordTypeSets.Count / 100);
                foreach (var recordTypeFields in recordTypeSets)
                {
                    if (i % updateRate == 0)
                    {
                        t.ThrowIfCancellationRequested();
                        // The status shows a 1-based set position, so i = 0 reads as set 1 of the
                        // total.
                        progressNotifier.UpdateStatus(string.Format(Resources.Import_SavingFieldTemplates, i + 1, recordTypeSets.Count));
                        progressNotifier.UpdateProgress(Progress.Determinate(GetPercentage(i, recordTypeSets.Count)));
                    }

                    foreach (var recordTypeField in recordTypeFields)
                    {
                        await Storage.Upsert(recordTypeField);
                    }

                    i++;
                }
            }, progressNotifier.CancellationToken);
        }

        private async Task SaveTraits(IReadOnlyCollection<Trait> traits, IProgressNotifier progressNotifier)
        {
            await Storage.DoInTransaction(async (t) =>
            {
                Logger.LogInformation($"Importing {traits.Count} traits");

                var i = 0;
                var updateRate = Math.Max(1, traits.Count / 100);
                foreach (var trait in traits)
                {
                    if (i % updateRate == 0)
                    {
                        t.ThrowIfCancellationRequested();
                        // The status names the 1-based trait position at each report.
                        progressNotifier.UpdateStatus(string.Format(Resources.Import_SavingFields, i + 1, traits.Count));
                        progressNotifier.UpdateProgress(Progress.Determinate(GetPercentage(i, traits.Count)));
                    }

                    await Storage.Upsert(trait);

                    i++;
                }
            }, progressNotifier.CancellationToken);
        }
    }
}
