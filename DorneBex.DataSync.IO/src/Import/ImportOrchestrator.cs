/*
 * Builds an import operation by walking a tree of source providers and turning each leaf source's
 * records into mutable record types, traits, records and trait data held in one ImportedDataMap.
 * CreateOperation recurses through nested providers and picks a parent record type for each level
 * from the nesting option. For each leaf source, the private Import streams its records, and
 * ImportRecord hands each one either to the record's own importer or to ParseRecord, which parses
 * every field through ParseFieldsToTraitData. All errors and warnings go into one
 * ImportMessageCollection, whose Error events are raised again through the orchestrator's Error
 * event. The returned ImportOperation holds the filled map and a data object importer; rows are
 * written during the walk only in incremental batch mode.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using DotNext.Threading;
using DorneBex.DataSync.ConditionalLogic;
using DorneBex.DataSync.Exceptions;
using DorneBex.DataSync.IO.Properties;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using DorneBex.DataSync.Template;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using NetTopologySuite.IO;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Keeps no per-operation state in fields: each CreateOperation call builds its own map, message
/// collection and progress splitter, and only the Error event and the injected services are shared
/// between calls.
/// </summary>
public sealed class ImportOrchestrator
{
    /// <summary>
    /// Used only after the whole provider tree has been walked, to create the importer that the
    /// returned ImportOperation uses to write the map.
    /// </summary>
    private readonly IDataObjectImporterFactory _dataObjectImporterFactory;
    private readonly ILogger _logger;

    public ImportOrchestrator(IDataObjectImporterFactory dataObjectImporterFactory, ILogger logger)
    {
        // Both dependencies are required; passing null for either throws ArgumentNullException
        // before anything else is stored.
        _dataObjectImporterFactory = dataObjectImporterFactory ?? throw new ArgumentNullException(nameof(dataObjectImporterFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Raised once for each error added to an operation's message collection; the sender is this
    /// orchestrator, not the collection that recorded the error.
    /// </summary>
    public event EventHandler<ImportErrorMessage>? Error;

    /// <summary>
    /// Fills the map from every source under sourceProvider and returns an operation ready to write
    /// it. Besides its result, it replaces importOperationOptions.ProgressNotifier with the fetch
    /// share of the progress. A cancellation exception escapes and ends the whole call; any other
    /// failure in a source is recorded, and the walk goes on.
    /// </summary>
    public async Task<ImportOperation> CreateOperation(IImportableSourceProvider sourceProvider, IDataStorage dataStorage, ImportOperationOptions importOperationOptions)
    {
        // Without a notifier a no-op one is split, so later code never checks for null. The two
        // Split calls below give the walk and the later fetch stage one share each.
        var progressSplitter = new ProgressSplitter(importOperationOptions.ProgressNotifier ?? new NoOpProgressNotifier());

        var messageCollection = new ImportMessageCollection();
        // Forwards each collected error to this orchestrator's Error event, so subscribers see
        // errors as they happen rather than only after the operation is built.
        messageCollection.Error += (_, message) => Error?.Invoke(this, message);
        var importMessageHelper = new ImportMessageHelper(messageCollection);

        // One map is shared by every recursion level, so a provider or source name looked up twice
        // resolves through the same map instance.
        var map = new ImportedDataMap(dataStorage, importOperationOptions.Mode, importOperationOptions.Behavior, _logger, importOperationOptions.ParentRecordType);
        IImportableSourceProvider topLevelProvider = sourceProvider;

        // The root record type is resolved only when something awaits it, which happens under
        // TopLevelOnly nesting or when the root is used as a parent under All. Every awaiter
        // shares the one result.
        var topLevelForm = new AsyncLazy<MutableRecordType>(async cancellationToken =>
        {
            var topLevel = await map.GetMap(topLevelProvider.Name).ConfigureAwait(false);
            var form = topLevel.RecordType;
            // An existing active record type keeps its name, description and style. A new or
            // inactive one, including one whose Original is null, is renamed after the provider
            // and gets a fixed icon number and a random selectable colour.
            if (form.Original?.IsActive != true)
            {
                form.Name = sourceProvider.Name;
                form.Description = string.Format(Resources.Import_ImportedFrom, sourceProvider.Name);
                form.Style = form.Style with
                {
                    Icon = 51,
                    Color = SelectableColors.GetRandomColor().HexColor
                };
            }

            return form;
        });

        // Since the parent-level importable provider will already be able to provide us a bunch
        // of stuff: styles, icons, form name - all that stuff, pre-parse it into a form name + style that cascades down.
        // If there are multiple levels of import, subsequent levels can inherit that style and override it
        async Task Import(IImportableSourceProvider p, IProgressNotifier progressNotifier, AsyncLazy<MutableRecordType>? parent)
        {
            _logger.LogInformation("Starting import from source provider {provider}", p.Name);
            var innerProgressSplitter = new ProgressSplitter(progressNotifier);
            // A nesting option on the operation wins. DeferToProvider, which is also the value
            // used when no options are given, hands the choice to this provider's own
            // Options.Nesting.
            var nesting = importOperationOptions.Options?.Nesting ?? ImportNesting.DeferToProvider;
            if (nesting is ImportNesting.DeferToProvider)
                nesting = p.Options.Nesting;

            // TopLevelOnly hangs every level under the root record type, All hangs it under the
            // calling level's form, and any other value leaves it without a parent.
            var parentForm = nesting switch
            {
                ImportNesting.TopLevelOnly => topLevelForm,
                ImportNesting.All => parent,
                _ => null
            };

            // This level's own record type is likewise created only when awaited, which happens
            // only under All nesting when a child needs it as its parent. Its description names
            // the top-level provider rather than this one.
            var form = new AsyncLazy<MutableRecordType>(async cancellationToken =>
            {
                var mapped = await map.GetMap(p.Name,
                        parentRecordTypeId: parentForm != null ? (await parentForm.WithCancellation(CancellationToken.None)).ReservedName : null)
                    .ConfigureAwait(false);
                var formRecord = mapped.RecordType;
                if (formRecord.Original?.IsActive != true)
                {
                    formRecord.Name = p.Name;
                    formRecord.Description = string.Format(Resources.Import_ImportedFrom, topLevelProvider.Name);
                    formRecord.Style = formRecord.Style with
                    {
                        Icon = 51,
                        Color = SelectableColors.GetRandomColor().HexColor
                    };
                }

                return formRecord;
            });

            // The list is built before any source runs, so every source's share of the progress is
            // split off up front. A missing cancellation token falls back to
            // CancellationToken.None.
            var sources = p.Sources.Select(s => (Name: s, Notifier: innerProgressSplitter.Split(), CancellationToken: importOperationOptions.CancellationToken ?? CancellationToken.None)).ToList();
            foreach (var source in sources)
            {
                _logger.LogInformation("Starting import from source {source}", source.Name);
                source.Notifier.UpdateStatus(string.Format(Resources.Import_Importing, source.Name));
                // Cancellation is checked before and after fetching the source. An
                // OperationCanceledException is excluded by the catch filter below, so it ends the
                // whole walk instead of being recorded as a source error.
                source.CancellationToken.ThrowIfCancellationRequested();
                var importableSource = await p.GetSource(source.Name).ConfigureAwait(false);
                try
                {
                    source.CancellationToken.ThrowIfCancellationRequested();
                    // Only a nested provider with two or more sources is recursed into; one with
                    // zero or one source is imported as a plain source. Under All nesting this
                    // level's form becomes the parent of the sub-level.
                    if (importableSource is IImportableSourceProvider subProvider && subProvider.Sources.Count > 1)
                    {
                        _logger.LogInformation("Import source {sourceName} has nested sources", source.Name);
                        await Import(subProvider, source.Notifier, nesting == ImportNesting.All ? form : null).ConfigureAwait(false);
                    }
                    else
                    {
                        // For a leaf source, the parent is this level's form under All nesting and
                        // parentForm otherwise. When there is one, the source's map is registered
                        // under its descriptor id with the parent's reserved name before the
                        // private Import looks it up by id alone.
                        var parentRecordTypeReservedName = nesting == ImportNesting.All ? form : parentForm;
                        if (parentRecordTypeReservedName != null)
                        {
                            _ = await map.GetMap(
                                    importableSource.Descriptor.Id,
                                    parentRecordTypeId: (await parentRecordTypeReservedName.WithCancellation(CancellationToken.None)).ReservedName)
                                .ConfigureAwait(false);
                        }

                        // A validation failure is recorded as an error on the source, but the
                        // source is still imported.
                        var validationError = await importableSource.ValidateSource().ConfigureAwait(false);
                        if (validationError is not null)
                        {
                            messageCollection.AddError(new ImportMessageIdentifier(importableSource.Descriptor, null), validationError.Message);
                        }

                        await this.Import(importableSource, map, importOperationOptions, importMessageHelper, source.Notifier, source.CancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Any other failure in this source is logged and recorded against the source,
                    // and the loop goes on to the next source.
                    _logger.LogWarning(exception, "Failed to import from source {sourceName}", source.Name);
                    messageCollection.AddError(new ImportMessageIdentifier(importableSource.Descriptor, null), Resources.Import_FailedToImportFromSource, exception);
                }
                finally
                {
                    _logger.LogInformation("Finished import from source {sourceName}", source.Name);
                }
            }
        }

        // Split out any notifier for create vs import process
        IProgressNotifier createNotifier = progressSplitter.Split();

        // Pre-order traversal of the "tree" of providers, in a linear list, and create the list of mutable objects we need to write to the database
        await Import(sourceProvider, createNotifier, topLevelForm).ConfigureAwait(false);

        // Create a data importer
        IDataObjectImporter dataImporter = _dataObjectImporterFactory.CreateDataObjectImporter(dataStorage, _logger);

        // Also split for the fetch / create process
        IProgressNotifier fetchNotifier = progressSplitter.Split();
        // Mutates the caller's options object, so the returned operation reports its later
        // progress against the second share instead of the original notifier.
        importOperationOptions.ProgressNotifier = fetchNotifier;

        return new ImportOperation(dataImporter, importOperationOptions, map, messageCollection);
    }

    /// <summary>
    /// Streams one leaf source's records into the map. Warnings raised while a record is being
    /// imported are reported under that record's scope, and those raised between records under the
    /// source's scope.
    /// </summary>
    private async Task Import(
        IImportableSource importableSource,
        ImportedDataMap dataMap,
        ImportOperationOptions importOperationOptions,
        ImportMessageHelper messageHelper,
        IProgressNotifier progressNotifier,
        CancellationToken cancellationToken)
    {
        // Fields are read once per source and reused for every record.
        var fields = await importableSource.GetFields().ConfigureAwait(false);
        var sourceDescriptor = importableSource.Descriptor;

        // Notify up warnings as we process records
        void MessageHelperAddWarning(object? sender, ImportWarningEventArgs args) => messageHelper.AddWarning(args.Warning);
        void MessageHelperAddRecordWarning(object? sender, ImportWarningEventArgs args) => messageHelper.AddWarning(args.Warning);

        // Messages added while this scope is open are attributed to this source; the scope is
        // disposed after the last record or on failure.
        using (messageHelper.SetSource(sourceDescriptor))
        {
            // The source's record type map is created lazily. An active existing record type is
            // returned untouched. Otherwise it gets the descriptor id as reserved name,
            // DisplayName falling back to Name, and the description, and the colour and icon are
            // copied only when the source returns a style.
            var map = new AsyncLazy<ImportedRecordTypeMap>(
                async _ =>
                {
                    var m = await dataMap.GetMap(sourceDescriptor.Id).ConfigureAwait(false);
                    if (m.RecordType.Original?.IsActive ?? false)
                        return m;

                    m.RecordType.ReservedName = sourceDescriptor.Id;
                    m.RecordType.Name = sourceDescriptor.DisplayName ?? sourceDescriptor.Name;
                    m.RecordType.Description = sourceDescriptor.Description;
                    var style = await importableSource.GetStyle().ConfigureAwait(false);
                    if (style == null)
                        return m;

                    m.RecordType.Style = m.RecordType.Style with { Color = style.Color, Icon = style.Icon };
                    m.RecordType.ToImmutableObject();
                    return m;
                });

            try
            {
                // The interceptor, when set, runs before the record count, warnings and metadata
                // are read.
                if (importOperationOptions.Interceptor != null)
                {
                    await importOperationOptions.Interceptor.BeforeSourceImport(importableSource, importOperationOptions);
                }

                var totalRecords = await importableSource.GetRecordCount().ConfigureAwait(false);

                // Report up any initialization warnings
                foreach (var initializationWarning in importableSource.InitializationWarnings)
                {
                    messageHelper.AddWarning(initializationWarning);
                }

                // The counter is incremented in the finally block, so records that fail still
                // advance the progress.
                var recordCount = 1;
                var timer = Stopwatch.StartNew();
                var metadata = await importableSource.GetMetadata().ConfigureAwait(false);
                // Metadata forces the record type map to be resolved only when there is at least
                // one entry.
                if (metadata?.Count > 0)
                {
                    var formData = await map.WithCancellation(CancellationToken.None);
                    formData.SetMetadata(metadata);
                }

                // The token is passed to the enumerator and also checked before each record is
                // handled.
                await foreach (var importableRecord in importableSource.GetRecords().WithCancellation(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var recordDescriptor = importableRecord.Descriptor;
                    using (messageHelper.SetRecord(recordDescriptor))
                    {
                        try
                        {
                            // Swaps the source-level warning handler for the per-record one while
                            // the record runs, and the finally block swaps it back, so each
                            // warning is delivered through exactly one subscription.
                            importableSource.Warning -= MessageHelperAddWarning;
                            importableSource.Warning += MessageHelperAddRecordWarning;
                            await ImportRecord(
                                    importableRecord,
                                    fields,
                                    dataMap,
                                    await map.WithCancellation(cancellationToken),
                                    messageHelper,
                                    cancellationToken)
                                .ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            // Catches failures outside ImportRecord's own handler, such as
                            // resolving the record type map, and records them against the current
                            // record.
                            messageHelper.AddError(Resources.Import_RecordCouldNotBeImported, exception);
                        }
                        finally
                        {
                            importableSource.Warning -= MessageHelperAddRecordWarning;
                            importableSource.Warning += MessageHelperAddWarning;
                            recordCount++;
                            // A percentage is sent when more than 50 ms have passed or the last
                            // record is reached. For example, with 200 records in total and a
                            // count of 150, it sends 150 / 200 * 100 = 75. The status text and
                            // debug log are sent only on counts divisible by 10 or after 100 ms,
                            // and only that branch restarts the timer.
                            if (timer.ElapsedMilliseconds > 50 || recordCount >= totalRecords)
                            {
                                progressNotifier.UpdateProgress(Progress.Determinate((int)((double)recordCount / totalRecords * 100)));
                                if (recordCount % 10 == 0 || timer.ElapsedMilliseconds > 100)
                                {
                                    var message = string.Format(Resources.Import_ImportingProgress,
                                        sourceDescriptor.Name,
                                        recordCount,
                                        totalRecords);
                                    _logger.LogDebug("{message} {elapsedTime:N3} ms", message, timer.Elapsed.TotalMilliseconds);
                                    progressNotifier.UpdateStatus(message);
                                    timer.Restart();
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Removes the source-level handler however the loop ends, so the source holds no
                // reference to this call's message helper afterwards.
                importableSource.Warning -= MessageHelperAddWarning;
            }
        }
    }

    /// <summary>
    /// Builds one record, applies form conditions in Mapped mode, then may flush a batch. A null
    /// record is only logged as a warning, with no message added.
    /// </summary>
    private async Task ImportRecord(IImportableRecord importableRecord, IEnumerable<ImportableField> fields, ImportedDataMap dataMap, ImportedRecordTypeMap map, ImportMessageHelper messageHelper, CancellationToken token)
    {
        try
        {
            MutableRecord? record = importableRecord switch
            {
                IRecordImporter recordImporter => await recordImporter.Import(fields, map, messageHelper),
                IParsedFieldImportableRecord parsedFieldImportableRecord => await ParseRecord(parsedFieldImportableRecord, fields, dataMap, map, messageHelper, token),
                _ => throw new ArgumentOutOfRangeException(nameof(importableRecord), importableRecord, @"Unsupported importable record type")
            };

            if (record == null)
            {
                _logger.LogWarning("Failed to import record {recordId}:{recordName}", importableRecord.Descriptor.Id, importableRecord.Descriptor.Name);
                return;
            }

            if (dataMap.ImportMode == ImportMode.Mapped)
            {
                await ApplyConditionalLogic(record);
            }

            await WriteToStorageIfNecessary(map, messageHelper);
        }
        catch (Exception exception)
        {
            // After cancellation, any exception from this record is logged and swallowed instead
            // of becoming an error. The caller's next cancellation check then stops the source.
            if (token.IsCancellationRequested)
            {
                _logger.LogWarning("Aborting record import due to cancellation");
                return;
            }

            messageHelper.AddError(Resources.Import_RecordCouldNotBeImported, exception);
        }
    }

    /// <summary>
    /// Every executor gets a function that returns the shared list, so an executor created earlier
    /// can see those added after it. All conditions are evaluated first, and only then is each
    /// executor notified of its final ConditionsRequirementMet state.
    /// </summary>
    private async Task ApplyConditionalLogic(MutableRecord record)
    {
        // Only the record type's traits that are form conditions take part, in the order the fetch
        // returns them.
        var formConditions = (await record.RecordType.FetchRecordTypeTraits()).Where(x => x.IsFormCondition()).ToArray();
        var executors = new List<ConditionalLogicExecutor>();

        foreach (var formCondition in formConditions)
        {
            var executor = new ConditionalLogicExecutor(() => executors,
                formCondition,
                record,
                _logger);

            executors.Add(executor);
            executor.EvaluateCondition();
        }

        // If there were no conditions executed as part of the initial evaluation and we are setting the default value, it needs to be made null
        // since the default value wasn't written in the record creation map operation and should be null.
        foreach (var executor in executors)
        {
            await executor.OnAllConditionsMetChanged(executor.ConditionsRequirementMet);
        }
    }

    private async Task WriteToStorageIfNecessary(ImportedRecordTypeMap map, ImportMessageHelper importMessageHelper)
    {
        // Only incremental imports write batches here; BatchOnComplete leaves every record to the
        // final Complete.
        if (map.ImportedData.ImportBehavior != ImportOperationBehavior.IncrementalBatch)
        {
            // The records are written in one batch when the operation completes.
            return;
        }

        // Check how many records we have to follow up with:
        // * Is there anything we can do about the missing foreign keys
        // * There's no point in caching a single record and saving it - we'll do that at the end
        var dataObjectImport = await map.ImportedData.GetImportableData();
        // Pending records are flushed only once a record type holds at least 1000. For example,
        // 999 stay in memory and the 1000th triggers a write; everything else waits for the
        // operation to complete.
        if (dataObjectImport.Count < 1000)
            return;

        // We already have to do a lot of game of chicken and egg to know what the final form will look like, this means that at the very least, dates
        // and connections to other form entries is going to be a pain in the butt when we start getting "incremental imports" - but for now
        // this is the lesser of the evils.
        if (dataObjectImport.MissingForeignKeys?.Count > 0)
        {
            // Missing foreign keys are reported as one error, but the batch is still written.
            importMessageHelper.AddError(Resources.Import_MissingRelationships, null);
        }

        map.ImportedData.Storage.Logger.LogDebug($"Batch importing records incrementally after {dataObjectImport.Count}");
        // The batch is written through a new DataObjectImporter over the same storage and its
        // logger, not through the factory-made importer.
        await map.ImportedData.Import(new DataObjectImporter(map.ImportedData.Storage, map.ImportedData.Storage.Logger));
    }

    /// <summary>
    /// The record is fetched or created lazily, on first use by a field or at the final return. If
    /// a field aborts before any field has touched it, null is returned without asking the map for
    /// the record.
    /// </summary>
    private async Task<MutableRecord?> ParseRecord(IParsedFieldImportableRecord importableRecord, IEnumerable<ImportableField> fields, ImportedDataMap dataMap, ImportedRecordTypeMap map, ImportMessageHelper messageHelper, CancellationToken token)
    {
        var descriptor = importableRecord.Descriptor;
        // When the record still has a default Date, the descriptor's timestamp becomes the date,
        // or the current UTC time when there is none.
        var reservedId = descriptor.TimeStamp;
        var record = new AsyncLazy<MutableRecord>(async _ =>
        {
            var record = await map.GetOrCreateRecord(descriptor).ConfigureAwait(false);
            if (String.IsNullOrEmpty(record.Name))
            {
                record.Name = descriptor.Name;
            }

            // An existing reserved name is kept; the descriptor id is used only when it is null.
            record.ReservedName ??= descriptor.Id;

            var utcNow = DateTimeOffset.UtcNow;
            if (record.Date == default)
            {
                record.Date = reservedId ?? utcNow;
            }

            return record;
        });

        var traitDataList = new AsyncLazy<MutableRecordData>(async _ => (await record.WithCancellation(CancellationToken.None)).Data);
        // GeoSpatial fields sort after every other type, and all other types compare equal.
        // Because OrderBy is stable, the source order is kept among them; for example, Geo,
        // String, Number becomes String, Number, Geo.
        var comparer = Comparer<DataType>.Create((a, b) => (a == DataType.GeoSpatial ? 1 : 0).CompareTo(b == DataType.GeoSpatial ? 1 : 0));
        foreach (var field in fields.OrderBy(x => x.DataType, comparer))
        {
            try
            {
                var result = await ParseFieldsToTraitData(importableRecord, dataMap, map, messageHelper, field, record, traitDataList);
                if (result == ParseTraitDataResult.AbortRecord)
                {
                    return null;
                }
            }
            catch (ImportException importException)
            {
                messageHelper.AddError(importException.Message, importException);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "The field data '{FieldName}' could not be imported from {record} ({source})", field.Name, descriptor.Name, descriptor.Source.Name);
                messageHelper.AddError(string.Format(Resources.Import_FieldDataCouldNotBeImported, field.Name), exception);
            }

            // Cancellation is checked after every field, including one that failed.
            token.ThrowIfCancellationRequested();
        }

        return await record.WithCancellation(CancellationToken.None);
    }

    /// <summary>
    /// Parses one field into trait data and stores it on the record under its record-type trait.
    /// The result tells ParseRecord whether to continue or to drop the record.
    /// </summary>
    private async Task<ParseTraitDataResult> ParseFieldsToTraitData(IParsedFieldImportableRecord importableRecord, ImportedDataMap dataMap, ImportedRecordTypeMap map, ImportMessageHelper messageHelper, ImportableField field, AsyncLazy<MutableRecord> record, AsyncLazy<MutableRecordData> traitDataList)
    {
        TraitDataBase? traitData;
        switch (field.DataType)
        {
            case DataType.String:
                traitData = await importableRecord.ImportStringData(field).ConfigureAwait(false);
                // A string field that matches the name field also renames the record when its
                // display text is not empty; the value is still stored as trait data below.
                if (field.MatchesName(ImportableField.NameField.Name))
                {
                    var firstTrait = traitData;
                    if (firstTrait != null && !String.IsNullOrEmpty(firstTrait.DisplayText))
                    {
                        (await record.WithCancellation(CancellationToken.None)).Name = firstTrait.DisplayText;
                    }
                }

                break;
            case DataType.Number:
                traitData = await importableRecord.ImportNumberData(field, messageHelper.AddWarning).ConfigureAwait(false);
                break;
            case DataType.Decimal:
                traitData = await importableRecord.ImportDecimalData(field, messageHelper.AddWarning).ConfigureAwait(false);
                break;
            case DataType.Bool:
                traitData = await importableRecord.ImportBoolData(field, messageHelper.AddWarning);
                break;
            case DataType.DateTime:
                traitData = await importableRecord.ImportDateData(field, messageHelper.AddWarning).ConfigureAwait(false);
                break;
            case DataType.Link:
                traitData = await importableRecord.ImportRelationshipData(field, dataMap, messageHelper.AddWarning).ConfigureAwait(false);
                break;
            case DataType.GeoSpatial:
                traitData = await importableRecord.ImportGeoTraitData(field, map, messageHelper, _logger).ConfigureAwait(false);
                break;
            default:
                // Unsupported data types are skipped with a warning, and the rest of the record
                // continues.
                messageHelper.AddWarning(string.Format(Resources.Import_DataTypeNotSupported, field.DataType, field.Name));
                return ParseTraitDataResult.Skipped;
        }

        // Covers both a null result and zero values. Create mode skips the field outright.
        // Otherwise an empty value aborts the whole record only when an existing form trait marks
        // it as required.
        if (traitData?.ValuesCount is not > 0)
        {
            if (dataMap.ImportMode == ImportMode.Create)
            {
                return ParseTraitDataResult.Skipped;
            }

            // When no trait matches the field, or no record-type trait exists for it, the empty
            // value is skipped; only a trait with Required set to true aborts.
            var existing = await dataMap.GetExistingTrait(field).ConfigureAwait(false);
            if (existing == null)
                return ParseTraitDataResult.Skipped;

            var existingRecordTypeTrait = await map.GetExistingRecordTypeTrait(existing);
            if (existingRecordTypeTrait?.Required == false)
            {
                return ParseTraitDataResult.Skipped;
            }
            else if (existingRecordTypeTrait?.Required == true)
            {
                messageHelper.AddError(string.Format(Resources.Import_RequiredFieldMissing, existingRecordTypeTrait.GetTraitName()), null);
                return ParseTraitDataResult.AbortRecord;
            }

            return ParseTraitDataResult.Skipped;
        }

        // Finds or creates the trait for this field. An active trait whose data type differs from
        // the field's type is not written; the record is aborted only when that trait is required.
        var trait = await map.GetOrCreateTrait(field).ConfigureAwait(false);
        var traitIsActive = trait.IsActive;
        if (traitIsActive && trait.DataType != field.DataType)
        {
            messageHelper.AddWarning(string.Format(Resources.Import_DataTypeMismatch, field.Name, trait.Name));
            var recordTypeTraitMismatch = await map.GetExistingRecordTypeTrait(trait);
            if (recordTypeTraitMismatch == null)
            {
                return ParseTraitDataResult.Skipped;
            }
            if (recordTypeTraitMismatch.Required)
            {
                messageHelper.AddError(string.Format(Resources.Import_RequiredFieldMissing, recordTypeTraitMismatch.GetTraitName()), null);
                return ParseTraitDataResult.AbortRecord;
            }

            return ParseTraitDataResult.Skipped;
        }

        if (traitData.ValuesCount > 1)
        {
            // Value type numbers are taken as listed here. Bool, Link and any other type map to
            // null, which always triggers the warning below.
            var existingValueType = field.DataType switch // What do our data parsers support?
            {
                DataType.String => (int?)1,
                DataType.Number => 1,
                DataType.Decimal => 1,
                DataType.DateTime => 1,
                DataType.GeoSpatial => 4,
                _ => null
            };

            // Warns when the field type has no multi-value mapping, or when an active trait's
            // value type differs and the trait is not a multi-select select list.
            if (existingValueType == null
                || (traitIsActive && trait.ValueType != existingValueType && !IsMultiSelectSelectList(trait)))
            {
                messageHelper.AddWarning($"Multiple values provided for source field {field.Name}, but {trait.Name} does not support multiple values. Only the first value was taken.");
            }

            // An inactive trait takes the mapped value type, which is null for Bool and Link, and
            // the map is updated to hold the changed trait.
            if (!traitIsActive && trait.ValueType != existingValueType)
            {
                trait = trait with { ValueType = existingValueType };
                map.UpdateTrait(trait);
            }
        }

        traitData = traitData.WithTrait(trait);
        // A record style is set on every field that gets this far, so the last non-null style
        // wins.
        var style = await importableRecord.GetStyle().ConfigureAwait(false);
        if (style != null)
        {
            (await record.WithCancellation(CancellationToken.None)).Style = style;
        }

        var traitDataEntries = await traitDataList.WithCancellation(CancellationToken.None);
        // Trait data is keyed by record-type trait, and the first value stored wins. Later values
        // are dropped with a warning when the display texts differ or the new one is null; an
        // identical text is dropped silently.
        var recordTypeTrait = map.GetRecordTypeTrait(traitData.Trait);
        if (traitDataEntries.TryGetValue(recordTypeTrait, out var masterData))
        {
            if (masterData.DisplayText != traitData.DisplayText || traitData.DisplayText == null)
            {
                var newValues = traitData.DescribeValues();
                _logger.LogWarning("Trait data for {field} already exists. Keeping '{existing}' and discarding '{new}'", recordTypeTrait.GetTraitName(), masterData.DescribeValues(), newValues);
                messageHelper.AddWarning(String.IsNullOrEmpty(newValues)
                    ? $"Multiple values provided for source field {recordTypeTrait.GetTraitName()}. Only the first value was taken."
                    : $"Multiple values provided for source field {recordTypeTrait.GetTraitName()}. Only the first value was taken. {newValues} was discarded");
            }

            // since we are either taking the first available value or the displayed value is empty, no
            // further values get added to the masterdata
        }
        else
        {
            // Stored as an editable copy via ToEditableObject.
            traitDataEntries.Add(recordTypeTrait, MutableTraitData.ToEditableObject(traitData));
        }

        return ParseTraitDataResult.Success;
    }

    /// <summary>
    /// Success and Skipped both let ParseRecord go on to the next field; only AbortRecord makes it
    /// return null.
    /// </summary>
    private enum ParseTraitDataResult
    {
        Success,
        Skipped,
        AbortRecord
    }

    /// <summary>
    /// True only for a String trait whose value type is SelectList and whose metadata marks it
    /// multi-select; missing metadata or options give false.
    /// </summary>
    private bool IsMultiSelectSelectList(Trait trait) => trait.DataType == DataType.String
                                                        && trait.ValueType == (int)StringValueTypes.SelectList
                                                        && trait.MetaData?.SelectListOptions?.IsMultiSelect == true;
}
