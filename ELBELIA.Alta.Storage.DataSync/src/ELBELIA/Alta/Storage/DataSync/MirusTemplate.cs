#nullable enable

using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;
using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.Mvvm;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using Trait = DorneBex.DataSync.Model.Trait;
using UnitsMetaData = DorneBex.DataSync.Model.MetaData.UnitsMetaData;
using DataType = DorneBex.DataSync.Model.DataType;

namespace ELBELIA.Alta.Storage.DataSync;

/// <summary>
///     Manages the template of Mirus record types and traits.
/// </summary>
public sealed partial class MirusTemplate : IDisposable
{
    /// <summary>
    ///     Defines the keys for a number of well-known Mirus settings that are persisted in the data storage.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        ///     Gets the key for the current <see cref="CollectionMode" /> of the system.
        /// </summary>
        public const string CurrentCollectionMode = nameof(CurrentCollectionMode);

        /// <summary>
        ///     Gets the key that is used for measuring the time elapsed between consecutive harvests.
        /// </summary>
        public const string CurrentHarvestSequenceNumber = nameof(CurrentHarvestSequenceNumber);

        /// <summary>
        ///     Gets the key for the current moisture curve name.
        /// </summary>
        public const string CurrentMoistureCurveName = nameof(CurrentMoistureCurveName);

        /// <summary>
        ///     Gets the key that is used for measuring the time elapsed between consecutive notes takings.
        /// </summary>
        public const string CurrentNoteTakingSequenceNumber = nameof(CurrentNoteTakingSequenceNumber);

        /// <summary>
        ///     Gets the key for the current template name.
        /// </summary>
        public const string CurrentTemplateName = nameof(CurrentTemplateName);

        /// <summary>
        ///     Gets the key for the executed navigations.
        /// </summary>
        public const string ExecutedNavigations = nameof(ExecutedNavigations);

        /// <summary>
        ///     Gets the key for the template names.
        /// </summary>
        public const string Templates = nameof(Templates);

        /// <summary>
        ///     Gets the key for the <see cref="ABLine" />.
        /// </summary>
        public const string ABLine = nameof(ABLine);

        /// <summary>
        ///     Gets the key for the <see cref="ABLines" />.
        /// </summary>
        public const string ABLines = nameof(ABLines);

        /// <summary>
        ///     The key for the setting value that determines if the system should capture the current <see cref="ABLine" /> when
        ///     starting a new harvest session.
        /// </summary>
        public const string HarvestCaptureAbLineFlag = "HarvestCaptureAbLine";

        /// <summary>
        ///     Gets the key for the <see cref="DrivenTracks" />.
        /// </summary>
        public const string DrivenTracks = nameof(DrivenTracks);

        /// <summary>
        ///     Gets the key for the original A endpoint.
        /// </summary>
        public const string OriginalA = nameof(OriginalA);

        /// <summary>
        ///     Gets the key for the original B endpoint.
        /// </summary>
        public const string OriginalB = nameof(OriginalB);

        /// <summary>
        ///     Gets the key for the rows per plot.
        /// </summary>
        public const string RowsPerPlot = nameof(RowsPerPlot);

        /// <summary>
        ///     Gets the key for the stacked <see cref="IPlotStacks" />.
        /// </summary>
        public const string StackedPlots = nameof(StackedPlots);

        /// <summary>
        ///     Gets the key for the map info.
        /// </summary>
        public const string MapInfo = nameof(MapInfo);
    }

    /// <summary>
    ///     The version of the template.
    /// </summary>
    private const int TemplateVersion = 1;

    /// <summary>
    ///     The dictionary of Mirus record types by name. The trait creator uses the name to identify the record type.
    /// </summary>
    private static readonly ImmutableDictionary<TemplateRecordType, (string name, TemplateRecordTypeDefinitionAttribute definitionAttribute)>
        TemplateRecordTypeDefinitions;

    /// <summary>
    ///     The dictionary of Mirus record type traits by name. The record type trait creator uses the name to identify the
    ///     record type trait.
    /// </summary>
    private static readonly
        ImmutableDictionary<TemplateRecordTypeTrait, (string name, TemplateRecordTypeTraitDefinitionAttribute definitionAttribute)>
        TemplateRecordTypeTraitDefinitions;

    /// <summary>
    ///     The dictionary of Mirus traits by type and lowercase name. The trait creator uses the type and name to identify the
    ///     trait.
    /// </summary>
    private static readonly ImmutableDictionary<TemplateTrait,
            (string name, TemplateTraitDefinitionAttribute definitionAttribute, TemplateTraitLinkAttribute? linkAttribute)>
        TemplateTraitDefinitions;

    /// <summary>
    ///     The dictionary of Mirus record type creators that can be used to create record types for the Mirus system.
    /// </summary>
    private static readonly ImmutableDictionary<TemplateRecordType, Func<RecordType>>
        TemplateRecordTypeCreators;

    /// <summary>
    ///     The dictionary of Mirus record type trait creators that can be used to create record type traits for the Mirus
    ///     system.
    /// </summary>
    private static readonly ImmutableDictionary<TemplateRecordTypeTrait, Func<IReadOnlyDictionary<TemplateRecordType, RecordType>, IReadOnlyDictionary<TemplateTrait, Trait>, RecordTypeTrait>>
        TemplateRecordTypeTraitCreators;

    /// <summary>
    ///     The dictionary of Mirus trait creators that can be used to create traits for the Mirus system.
    /// </summary>
    private static readonly ImmutableDictionary<TemplateTrait, Func<IReadOnlyDictionary<TemplateRecordType, RecordType>, Trait>>
        TemplateTraitCreators;

    /// <summary>
    ///     Gets the disposable that is used to track the disposable resources of the <see cref="MirusTemplate" />.
    /// </summary>
    private readonly CompositeDisposable _disposables = new();

    /// <summary>
    ///     Gets the storage of data sync objects.
    /// </summary>
    private readonly GeoMapStorage _dataStorage;

    /// <summary>
    ///     Gets the dictionary of Mirus identifier traits.
    /// </summary>
    /// <remarks>
    ///     Both the trait name and ID map to the trait.
    /// </remarks>
    private readonly ConcurrentDictionary<string, Trait> _mirusIdentifiers = new();

    /// <summary>
    ///     Gets the dictionary of Mirus traits.
    /// </summary>
    /// <remarks>
    ///     Both the trait name and ID map to the trait.
    /// </remarks>
    private readonly ConcurrentDictionary<string, Trait> _mirusTraits = new();

    /// <summary>
    ///     Gets the dictionary of third-party traits.
    /// </summary>
    /// <remarks>
    ///     The trait name maps to the trait.
    /// </remarks>
    private readonly ConcurrentDictionary<string, Trait> _otherTraits = new();

    /// <summary>
    ///     Gets the dictionary of record types.
    /// </summary>
    /// <remarks>
    ///     Both the record type name and ID map to the record type.
    /// </remarks>
    private readonly ConcurrentDictionary<string, RecordType> _recordTypes = new();

    /// <summary>
    ///     Gets the collection of record type traits.
    /// </summary>
    /// <remarks>
    ///     Record type name + trait ID maps to the record type trait.
    /// </remarks>
    private readonly ConcurrentDictionary<string, RecordTypeTrait> _recordTypeTraits = new();

    /// <summary>
    ///     Gets the dictionary of Mirus reserved traits.
    /// </summary>
    /// <remarks>
    ///     Both the trait name and ID map to the trait.
    /// </remarks>
    private readonly ConcurrentDictionary<string, Trait> _reservedTraits = new();

    /// <summary>
    ///     Initializes static members of the <see cref="MirusTemplate" /> class.
    /// </summary>
    static MirusTemplate()
    {
        // Each enum member's name becomes its stable name and, for record types, its ID. Renaming
        // a member changes the stored ID.
        TemplateRecordTypeDefinitions =
            Enum.GetValues<TemplateRecordType>().ToImmutableDictionary(x => x,
                x => (x.ToString(), x.GetCustomAttribute<TemplateRecordTypeDefinitionAttribute>()));

        // A TemplateTrait member without a definition attribute stores null, and the creators
        // later dereference it.
        TemplateTraitDefinitions =
            Enum.GetValues<TemplateTrait>().ToImmutableDictionary(x => x,
                x => (x.ToString(), x.GetCustomAttribute<TemplateTraitDefinitionAttribute>(),
                    x.GetCustomAttribute<TemplateTraitLinkAttribute>()));

        TemplateRecordTypeTraitDefinitions =
            Enum.GetValues<TemplateRecordTypeTrait>().ToImmutableDictionary(x => x,
                x => (x.ToString(), x.GetCustomAttribute<TemplateRecordTypeTraitDefinitionAttribute>()));

        // The creators build new objects on every call; nothing here caches them.
        TemplateRecordTypeCreators = TemplateRecordTypeDefinitions.ToImmutableDictionary(x => x.Key,
            x => (Func<RecordType>)(() => CreateTemplateRecordType(x.Value.name, x.Value.definitionAttribute)));

        TemplateTraitCreators = TemplateTraitDefinitions.ToImmutableDictionary(x => x.Key,
            x => new Func<IReadOnlyDictionary<TemplateRecordType, RecordType>, Trait>(cache => CreateTemplateTrait(x.Value.name,
                x.Value.definitionAttribute, x.Value.linkAttribute, cache)));

        TemplateRecordTypeTraitCreators = TemplateRecordTypeTraitDefinitions.ToImmutableDictionary(x => x.Key, x =>
            new
                Func<IReadOnlyDictionary<TemplateRecordType, RecordType>, IReadOnlyDictionary<TemplateTrait, Trait>,
                    RecordTypeTrait>((recordCache, traitCache) =>
                    CreateTemplateRecordTypeTrait(x.Value.definitionAttribute, recordCache, traitCache)));
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="MirusTemplate" /> class.
    /// </summary>
    /// <param name="dataStorage">The map storage to use for the template.</param>
    /// <exception cref="ArgumentNullException">The <paramref name="dataStorage" /> parameter is <c>null</c>.</exception>
    public MirusTemplate(GeoMapStorage dataStorage)
    {
        // Subscriptions are added to the composite disposable so Dispose detaches both handlers.
        _dataStorage = dataStorage ?? throw new ArgumentNullException(nameof(dataStorage));
        _dataStorage.DataUpdated += WhenDataUpdated;
        _disposables.Add(Disposable.Create(() => _dataStorage.DataUpdated -= WhenDataUpdated));

        // Sync refresh only exists for storage that implements ISynchronizableDataStorage; other
        // storage relies on DataUpdated alone.
        if (dataStorage is ISynchronizableDataStorage syncableStorage)
        {
            syncableStorage.SyncCompleted += WhenSyncCompletes;
            _disposables.Add(Disposable.Create(() => syncableStorage.SyncCompleted -= WhenSyncCompletes));
        }
    }

    /// <summary>
    ///     Releases all disposable resources used by the <see cref="MirusTemplate" /> object.
    /// </summary>
    public void Dispose()
    {
        _disposables.Dispose();
    }

    /// <summary>
    ///     Gets the stable trait ID for the specified <paramref name="recordTypeTrait" />. This avoids using non-atomic
    ///     lookups that might change over time.
    /// </summary>
    /// <param name="recordTypeTrait">The record type trait used to look up the trait ID.</param>
    /// <returns>The stable ID.</returns>
    public static string GetTemplateTraitId(TemplateRecordTypeTrait recordTypeTrait)
    {
        // Throws KeyNotFoundException only for values outside the enum, since every member is in
        // the dictionary.
        var (_, attribute) = TemplateRecordTypeTraitDefinitions[recordTypeTrait];
        return GetTraitId(attribute.Trait);
    }

    /// <summary>
    /// Builds the ID without storage access. An empty or whitespace Name falls back to the trait's
    /// enum name, the same fallback CreateTemplateRecordTypeTrait applies through trait.Name.
    /// </summary>
    public static string GetTemplateRecordTypeTraitId(TemplateRecordTypeTrait recordTypeTrait)
    {
        var (_, definition) = TemplateRecordTypeTraitDefinitions[recordTypeTrait];

        var traitName = string.IsNullOrWhiteSpace(definition.Name) ? GetTraitName(definition.Trait) : definition.Name;
        return GenerateRecordTypeTraitId(GetRecordTypeId(definition.RecordType), GetTraitId(definition.Trait),
            traitName);
    }

    public async ValueTask<RecordTypeTrait> GetOrAddRecordTypeTrait(TemplateRecordType recordType, MirusTraitType traitType,
        string traitName)
    {
        // An existing record type trait is returned first, which also finds one whose full ID is
        // passed as the name (the template's sequence number and test weight traits are saved that
        // way); building a new one from such a name would file the data under another ID.
        if (await GetRecordTypeTrait(recordType, traitType, traitName).ConfigureAwait(false) is { } existing)
        {
            return existing;
        }

        // Throws ArgumentException when the trait is neither cached nor in storage.
        if (await GetTraitByName(traitName, traitType).ConfigureAwait(false) is not { } dataSyncTrait)
        {
            throw new ArgumentException("The specified trait was not found.", nameof(traitName));
        }

        return await GetOrAddRecordTypeTrait(recordType, dataSyncTrait, traitName).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches a leading "&lt;RecordType&gt;_T_&lt;TraitName&gt;_" or "..._I_..._" prefix,
    /// case-insensitively. For example "PlotData_T_Weight_Weight" becomes "Weight" after
    /// replacement.
    /// </summary>
    [GeneratedRegex(@"^[\w-]+_(?:T_|I_)[\w-]+_", RegexOptions.IgnoreCase)]
    private static partial Regex RecordTypeTraitPrefixRegex();

    /// <summary>
    ///     Gets the Mirus record type trait for the specified type and trait type and returns the existing trait if it already
    ///     exists.
    /// </summary>
    /// <param name="recordType">The type of record for the new trait.</param>
    /// <param name="trait">The type for the new trait.</param>
    /// <param name="name">The name of the new trait.</param>
    /// <returns>The new <see cref="Trait" />.</returns>
    public async ValueTask<RecordTypeTrait> GetOrAddRecordTypeTrait(TemplateRecordType recordType, Trait trait, string name)
    {
        var recordTypeTrait = CreateNewRecordTypeTrait(name, await GetTemplateRecordType(recordType).ConfigureAwait(false), trait, false);
        // The record type trait ID is built from the record type ID, the trait ID and the
        // sanitized name, so the same inputs always produce the same ID. The match also accepts a
        // stored object whose pending name expectation may match, but the trait ID must be equal.
        return await OrNullIfExpecting(name, expectedName =>
            _dataStorage.GetOrAdd(recordTypeTrait,
                rt =>
                    (rt.GetTraitName() == expectedName || ((ISupportExpectation)rt).Expectation?.ExpectName(expectedName) ==
                     ValueExpectedResponse.PossibleMatch)
                    && rt.Trait.Id == trait.Id)).ConfigureAwait(false);

        // Returns null if the expected name is a temporary name, if the results should be ignored
        // until the storage object gets updated with the final name.
        // This is used when we create the default storage objects, which have temporary names.
        static ValueTask<T?> OrNullIfExpecting<T>(string name, Func<string, ValueTask<T?>> getter)
        {
            // A temporary name yields a completed null result without touching storage, so callers
            // receive null even though the signature is non-nullable.
            return IsTemporaryName(name) ? ValueTask.FromResult(default(T?)) : getter(name);
        }

        // Detects if the name is a temporary name, generated by DataSync.
        static bool IsTemporaryName(string name)
        {
            // The match is ordinal-culture-sensitive StartsWith on the fixed prefix; any name that
            // begins with it counts as temporary.
            return name.StartsWith("!juni0:");
        }
    }

    /// <summary>
    ///     Gets the new <see cref="RecordTypeTrait" />.
    /// </summary>
    /// <param name="definitionAttribute">The Mirus record type trait.</param>
    /// <param name="recordTypes">The dictionary of types to get.</param>
    /// <param name="traits">The dictionary of traits to get.</param>
    /// <returns>The new <see cref="RecordTypeTrait" />.</returns>
    private static RecordTypeTrait CreateTemplateRecordTypeTrait(TemplateRecordTypeTraitDefinitionAttribute definitionAttribute,
        IReadOnlyDictionary<TemplateRecordType, RecordType> recordTypes,
        IReadOnlyDictionary<TemplateTrait, Trait> traits)
    {
        // Both lookups must succeed, so record types and traits must be created before record type
        // traits.
        if (!recordTypes.TryGetValue(definitionAttribute.RecordType, out var recordType))
        {
            throw new InvalidOperationException($"Record type {definitionAttribute.RecordType} is not registered.");
        }

        if (!traits.TryGetValue(definitionAttribute.Trait, out var trait))
        {
            throw new InvalidOperationException($"Trait {definitionAttribute.Trait} is not registered.");
        }

        // An empty or whitespace override name falls back to the trait's own name.
        var name = string.IsNullOrWhiteSpace(definitionAttribute.Name) ? trait.Name : definitionAttribute.Name;
        return CreateNewRecordTypeTrait(name, recordType, trait, definitionAttribute.Required);
    }

    /// <summary>
    ///     Gets the new <see cref="RecordTypeTrait" />.
    /// </summary>
    /// <param name="name">The name of the new record type trait.</param>
    /// <param name="recordType">The record type.</param>
    /// <param name="trait">The trait to be associated with the record type.</param>
    /// <param name="required">An indication of whether the trait is required.</param>
    /// <returns>The new <see cref="RecordTypeTrait" />.</returns>
    private static RecordTypeTrait CreateNewRecordTypeTrait(string name, RecordType recordType, Trait trait, bool required)
    {
        // Non-required record type traits get default metadata, so the name override is recorded
        // only when Required is set.
        var metaData = !required
            ? default
            : new RecordTypeTraitMetaData
            {
                Required = true,
                NameOverride = name
            };

        var recordTypeTrait = new RecordTypeTrait(recordType, trait, ProjectUser.LocalUser,
                GenerateRecordTypeTraitId(recordType, trait, name))
            { MetaData = metaData };

        return recordTypeTrait;
    }

    /// <summary>
    ///     Gets the ID of the record type trait for the specified type and name.
    /// </summary>
    /// <param name="recordTypeId">The type of the record type.</param>
    /// <param name="traitId">The type of the trait.</param>
    /// <param name="recordTypeTraitName">The name of the trait.</param>
    /// <returns>The ID of the record type trait.</returns>
    private static string GenerateRecordTypeTraitId(string recordTypeId, string traitId, string recordTypeTraitName)
    {
        // The record type and trait IDs are used as given and only the name is sanitized. For
        // example "Plot", "R_Range" and "Sub Range" give "Plot_R_Range_SubRange".
        return $"{recordTypeId}_{traitId}_{SanitizeId(recordTypeTraitName)}";
    }

    /// <summary>
    ///     Gets the ID of the record type trait for the specified type and name.
    /// </summary>
    /// <param name="recordType">The type of the record type.</param>
    /// <param name="trait">The the trait.</param>
    /// <param name="name">The name of the trait.</param>
    /// <returns>The ID of the record type trait.</returns>
    public static string GenerateRecordTypeTraitId(RecordType recordType, Trait trait, string name)
    {
        return GenerateRecordTypeTraitId(recordType.Id, trait.Id, name);
    }

    /// <summary>
    ///     Gets the ID of the record type trait for the specified record and identifier.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <param name="identifierDataKey">The identifier data key.</param>
    /// <returns>The ID of the record type trait.</returns>
    public static string GenerateRecordTypeTraitId(IRecord record, IdentifierDataKey identifierDataKey)
    {
        return GenerateRecordTypeTraitId(record.RecordTypeId, GenerateIdentifierId(identifierDataKey.IdentifierName),
            identifierDataKey.IdentifierName);
    }

    /// <summary>
    ///     Gets the ID of the record type trait for the specified record and trait.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <param name="traitDataKey">The trait data key.</param>
    /// <returns>The ID of the record type trait.</returns>
    public static string GenerateRecordTypeTraitId(IRecord record, TraitDataKey traitDataKey)
    {
        return GenerateRecordTypeTraitId(record.RecordTypeId, GenerateTraitId(traitDataKey.TraitName),
            traitDataKey.TraitName);
    }

    /// <summary>
    ///     Gets the record type that corresponds to the specified Mirus template record type
    /// </summary>
    /// <param name="templateRecordTypeTrait">The Mirus template value to look up.</param>
    /// <returns>The record type for the Mirus template value.</returns>
    public async ValueTask<RecordTypeTrait> GetTemplateRecordTypeTrait(TemplateRecordTypeTrait templateRecordTypeTrait)
    {
        var definition = TemplateRecordTypeTraitDefinitions[templateRecordTypeTrait].definitionAttribute;
        var recordType = await GetTemplateRecordType(definition.RecordType).ConfigureAwait(false);
        var trait = await GetTemplateTrait(definition.Trait).ConfigureAwait(false);

        var name = string.IsNullOrWhiteSpace(definition.Name) ? trait.Name : definition.Name;
        return await GetOrAddRecordTypeTrait(definition.RecordType, trait, name).ConfigureAwait(false);
    }

    /// <summary>
    ///     Gets the record type that corresponds to the specified Mirus template record type
    /// </summary>
    /// <param name="templateRecordType">The Mirus template value to look up.</param>
    /// <returns>The record type for the Mirus template value.</returns>
    public async ValueTask<RecordType> GetTemplateRecordType(TemplateRecordType templateRecordType)
    {
        // A fresh record type is built each call and cached before storage returns; the cache
        // keeps the first object added under each key, so the stored instance does not replace it.
        var recordType = TemplateRecordTypeCreators[templateRecordType]();
        CacheRecordType(recordType);
        // Matches an existing record type by either name or ID.
        var dataSyncRecordType =
            await _dataStorage.GetOrAdd(recordType, rt => rt.Name == recordType.Name || rt.Id == recordType.Id)
                .ConfigureAwait(false);
        return dataSyncRecordType;
    }

    /// <summary>
    ///     Caches the specified <paramref name="recordType" />.
    /// </summary>
    /// <param name="recordType">The record type.</param>
    private void CacheRecordType(RecordType recordType)
    {
        // Pre-3.3 Mirus apps stored the recordtype name instead of id in some features. Cache it both by name and id,
        // in case in which one or the other is being used.
        _recordTypes.TryAdd(recordType.Name, recordType);
        _recordTypes.TryAdd(recordType.Id, recordType);
    }

    /// <summary>
    ///     Gets the new <see cref="RecordType" /> for the specified Mirus record type.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="definitionAttribute">The definition of the Mirus record type.</param>
    /// <returns>The new <see cref="RecordType" />.</returns>
    private static RecordType CreateTemplateRecordType(string name,
        TemplateRecordTypeDefinitionAttribute definitionAttribute)
    {
        // The enum name serves as both name and ID.
        var recordType = new RecordType(name, new StyleMetaData((int)definitionAttribute.AppIcon, definitionAttribute.Color), id: name);
        if (!definitionAttribute.IsUserCreatable)
        {
            // recordType is a record, so we must use "with" instead of "=".
            recordType = recordType with { MetaData = new RecordTypeMetaData { DisallowUserCreation = true } };
        }

        return recordType;
    }

    /// <summary>
    ///     Gets the trait that represents the specified trait.
    /// </summary>
    /// <param name="templateTrait">The trait value.</param>
    /// <returns>The trait.</returns>
    public async ValueTask<Trait> GetTemplateTrait(TemplateTrait templateTrait)
    {
        // All four caches are searched by the generated ID, whichever trait type the template
        // defines.
        var traitId = GetTraitId(templateTrait);
        if (_mirusTraits.TryGetValue(traitId, out var trait) ||
            _mirusIdentifiers.TryGetValue(traitId, out trait) ||
            _reservedTraits.TryGetValue(traitId, out trait) ||
            _otherTraits.TryGetValue(traitId, out trait))
        {
            return trait;
        }

        // The trait is not cached, so look up the Mirus trait by ID
        trait = await _dataStorage.LookupAsync<Trait>(traitId).ConfigureAwait(false);
        if (trait is not null)
        {
            // Cache the trait
            CacheTrait(trait);
            return trait;
        }

        // Thrown when the ID is in neither the caches nor storage, for example before
        // StoreTemplate has run.
        throw new InvalidOperationException($"Trait {templateTrait} is not registered.");
    }

    // Caches the specified Mirus trait
    private void CacheTrait(Trait trait)
    {
        // The trait's Mirus type decides which cache holds it; any type not matched here goes to
        // the third-party cache.
        if (trait.GetMirusTraitType() == MirusTraitType.Identifier)
        {
            _mirusIdentifiers.TryAdd(trait.Name, trait);
            _mirusIdentifiers.TryAdd(trait.Id, trait);
        }
        else if (trait.GetMirusTraitType() == MirusTraitType.Trait)
        {
            _mirusTraits.TryAdd(trait.Name, trait);
            _mirusTraits.TryAdd(trait.Id, trait);
        }
        else if (trait.GetMirusTraitType() == MirusTraitType.Reserved)
        {
            _reservedTraits.TryAdd(trait.Name, trait);
            _reservedTraits.TryAdd(trait.Id, trait);
        }
        else
        {
            _otherTraits.TryAdd(trait.Name, trait);
            _otherTraits.TryAdd(trait.Id, trait);
        }
    }

    /// <summary>
    ///     Gets the new <see cref="Trait" /> for the specified Mirus trait.
    /// </summary>
    /// <param name="name">The name of the trait.</param>
    /// <param name="definitionAttribute">The trait definition.</param>
    /// <param name="linkAttribute">The link definition.</param>
    /// <param name="recordTypes">The record types cacache.</param>
    /// <returns>The new <see cref="Trait" />.</returns>
    private static Trait CreateTemplateTrait(string name, TemplateTraitDefinitionAttribute definitionAttribute,
        TemplateTraitLinkAttribute? linkAttribute,
        IReadOnlyDictionary<TemplateRecordType, RecordType> recordTypes)
    {
        var traitMetaData = CreateTraitMetaData(definitionAttribute.TraitType, definitionAttribute);
        var traitId = GetTraitIdByTraitType(name, definitionAttribute.TraitType);

        if (linkAttribute is null)
        {
            // A negative ValueType means none was set in the attribute, so it is stored as null.
            return new Trait(name, definitionAttribute.DataType, id: traitId) { ValueType = definitionAttribute.ValueType >= 0 ? definitionAttribute.ValueType : null, MetaData = traitMetaData };
        }

        // A link trait needs its target record type in the supplied dictionary, otherwise this
        // throws.
        if (!recordTypes.TryGetValue(linkAttribute.Link, out var linkRecordType))
        {
            throw new InvalidOperationException($"Record type {linkAttribute.Link} is not registered.");
        }

        return new Trait(name, definitionAttribute.DataType, id: traitId, relatedForm: linkRecordType) { ValueType = definitionAttribute.ValueType >= 0 ? definitionAttribute.ValueType : null, MetaData = traitMetaData };
    }

    /// <summary>
    ///     Gets the trait meta data for the specified trait type.
    /// </summary>
    /// <param name="traitType">The Mirus trait type. This is used to determine if the trait needs custom meta data.</param>
    /// <param name="traitDefinition">The trait definition attribute.</param>
    /// <returns>The trait meta data.</returns>
    private static TraitMetaData CreateTraitMetaData(MirusTraitType traitType, TemplateTraitDefinitionAttribute traitDefinition)
    {
        // Every trait records its Mirus type in custom metadata; only Trait-type traits also
        // record their data source.
        var customMetaData = new Dictionary<string, object>
        {
            { nameof(MirusTraitType), traitType }
        };

        switch (traitType)
        {
            case MirusTraitType.Trait:
                customMetaData.Add(nameof(TraitDataSource), traitDefinition.DataSource);
                break;
            case MirusTraitType.Reserved:
                break;
            case MirusTraitType.Identifier:
                break;
            case MirusTraitType.Link:
                break;
        }

        var storedUnit = string.IsNullOrWhiteSpace(traitDefinition.RawUnits) ? null : traitDefinition.RawUnits;
        var defaultMetricUnit = string.IsNullOrWhiteSpace(traitDefinition.MetricUnits) ? null : traitDefinition.MetricUnits;
        var defaultImperialUnit = string.IsNullOrWhiteSpace(traitDefinition.ImperialUnits) ? null : traitDefinition.ImperialUnits;

        // Units metadata is attached only when at least one unit string is non-blank; blank
        // strings become null.
        if (storedUnit != null || defaultMetricUnit != null || defaultImperialUnit != null)
        {
            return new TraitMetaData
            {
                CustomMetaData = customMetaData,
                UnitsMetaData = new UnitsMetaData { StoredUnit = storedUnit, DefaultMetricUnit = defaultMetricUnit, DefaultImperialUnit = defaultImperialUnit }
            };
        }

        return new TraitMetaData { CustomMetaData = customMetaData };
    }

    /// <summary>
    ///     Gets the stable ID of the record type that corresponds to the Mirus template type.
    /// </summary>
    /// <param name="templateRecordType">The Mirus template value.</param>
    /// <returns>The record type name.</returns>
    public static string GetRecordTypeId(TemplateRecordType templateRecordType)
    {
        var (name, _) = TemplateRecordTypeDefinitions[templateRecordType];
        return name;
    }

    /// <summary>
    ///     Gets the name of the trait that corresponds to the specified Mirus template trait.
    /// </summary>
    /// <param name="templateTrait">The Mirus template value.</param>
    /// <returns>The trait name.</returns>
    public static string GetTraitName(TemplateTrait templateTrait)
    {
        var (name, _, _) = TemplateTraitDefinitions[templateTrait];
        return name;
    }

    /// <summary>
    ///     Gets the ID of the trait that corresponds to the specified Mirus template trait.
    /// </summary>
    /// <param name="templateTrait">The Mirus template value.</param>
    /// <returns>The trait ID.</returns>
    private static string GetTraitId(TemplateTrait templateTrait)
    {
        var (name, attribute, _) = TemplateTraitDefinitions[templateTrait];
        return GetTraitIdByTraitType(name, attribute.TraitType);
    }

    /// <summary>
    ///     Gets the ID of the specified type of trait.
    /// </summary>
    /// <param name="name">The name of the trait.</param>
    /// <param name="traitType">The Mirus trait type.</param>
    /// <returns>The trait ID.</returns>
    private static string GetTraitIdByTraitType(string name, MirusTraitType traitType)
    {
        // Each Mirus trait type has its own ID prefix: R_, T_, I_ or L_. An undefined type throws
        // ArgumentOutOfRangeException.
        return traitType switch
        {
            MirusTraitType.Reserved => GenerateReservedId(name),
            MirusTraitType.Trait => GenerateTraitId(name),
            MirusTraitType.Identifier => GenerateIdentifierId(name),
            MirusTraitType.Link => GenerateLinkId(name),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Any character outside letters, digits, underscore, dot, pipe, colon and hyphen is dropped.
    /// For example "Test Weight (kg)" becomes "TestWeightkg". Two names that differ only in dropped
    /// characters produce the same ID.
    /// </summary>
    [GeneratedRegex(@"[^a-zA-Z0-9_.|:-]")]
    private static partial Regex InvalidIdCharactersRegex();

    /// <summary>
    /// Replaces invalid characters that are part of an ID with an empty string.
    /// </summary>
    private static string SanitizeId(string id)
    {
        const string replacement = "";
        return InvalidIdCharactersRegex().Replace(id, replacement);
    }

    /// <summary>
    ///     Gets the ID of a trait for the specified name.
    /// </summary>
    /// <param name="identifierName">The name of the trait.</param>
    /// <returns>The ID of the trait.</returns>
    private static string GenerateLinkId(string identifierName)
    {
        return $"{LinkTraitPrefix}{SanitizeId(identifierName)}";
    }

    /// <summary>
    /// Gets the prefix for Mirus trait traits (T_)
    /// </summary>
    private const string MirusTraitTraitPrefix = "T_";

    /// <summary>
    /// Gets the prefix for Mirus identifier traits (I_)
    /// </summary>
    private const string MirusIdentifierTraitPrefix = "I_";

    private const string LinkTraitPrefix = "L_";
    private const string ReservedTraitPrefix = "R_";

    /// <summary>
    ///     Gets the ID of a trait for the specified name.
    /// </summary>
    /// <param name="identifierName">The name of the trait.</param>
    /// <returns>The ID of the trait.</returns>
    public static string GenerateIdentifierId(string identifierName)
    {
        return $"{MirusIdentifierTraitPrefix}{SanitizeId(identifierName)}";
    }

    /// <summary>
    ///     Gets the ID of a trait for the specified name.
    /// </summary>
    /// <param name="traitName">The name of the trait.</param>
    /// <returns>The ID of the trait.</returns>
    public static string GenerateTraitId(string traitName)
    {
        return $"{MirusTraitTraitPrefix}{SanitizeId(traitName)}";
    }

    public static string GenerateReservedId(string traitName)
    {
        return $"{ReservedTraitPrefix}{SanitizeId(traitName)}";
    }

    /// <summary>
    ///     Gets the ID of a trait for the specified name.
    /// </summary>
    /// <param name="identifierName">The name of the trait.</param>
    /// <returns>The ID of the trait.</returns>
    private string GetIdentifierId(string identifierName)
    {
        // A cached identifier's real ID wins over the generated one, so IDs that do not follow the
        // I_ pattern are still found.
        return _mirusIdentifiers.TryGetValue(identifierName, out var trait)
            ? trait.Id
            : GenerateIdentifierId(identifierName);
    }

    /// <summary>
    ///     Gets the ID of a trait for the specified name.
    /// </summary>
    /// <param name="traitType">The trait type.</param>
    /// <param name="traitName">The name of the trait.</param>
    /// <returns>The ID of the trait.</returns>
    private static string GetTraitId(MirusTraitType traitType, string traitName)
    {
        // Any type other than Trait gets the identifier prefix.
        return traitType == MirusTraitType.Trait ? GenerateTraitId(traitName) : GenerateIdentifierId(traitName);
    }

    /// <summary>
    ///     Gets the ID of a ELBELIA plot record for the specified range and row.
    /// </summary>
    /// <param name="range">The range of the plot.</param>
    /// <param name="row">The row of the plot.</param>
    /// <returns>The ID of the record.</returns>
    public static string GetPlotRecordId(int range, int row)
    {
        // For example range 3, row 12 gives "Plot_3-12".
        return $"{GetRecordTypeId(TemplateRecordType.Plot)}_{range}-{row}";
    }

    /// <summary>
    ///     Gets the trait that represents the specified ELBELIA trait.
    /// </summary>
    /// <param name="traitName">The trait name or ID.</param>
    /// <returns>The DataSync trait.</returns>
    private async ValueTask<Trait?> GetTraitForTrait(string traitName)
    {
        // We already have this trait.
        if (TryGetCachedTrait(traitName, out var trait))
        {
            return trait;
        }

        // We might already have this trait but without the prefix. Check it.
        var traitId = traitName;
        // Names already starting with "T_" are used as the ID directly; others are prefixed and
        // tried in the cache again.
        if (!MirusTraitTraitPrefixRegex().IsMatch(traitName))
        {
            traitId = GenerateTraitId(traitName);
            if (TryGetCachedTrait(traitId, out trait))
            {
                // The unprefixed name is added as an alias so the next lookup by it hits the cache
                // at once.
                _mirusTraits.AddOrUpdate(traitName, _ => trait, (_, _) => trait);
                return trait;
            }
        }

        // The trait is not cached, so look it up.
        trait = await _dataStorage.LookupAsync<Trait>(traitId).ConfigureAwait(false);
        if (trait is null)
        {
            return null;
        }

        // The trait is cached under the requested name, the ID that was looked up, and its stored
        // ID, which may all differ.
        _mirusTraits.AddOrUpdate(traitName, _ => trait, (_, _) => trait);
        _mirusTraits.AddOrUpdate(traitId, _ => trait, (_, _) => trait);
        _mirusTraits.AddOrUpdate(trait.Id, _ => trait, (_, _) => trait);

        return trait;

        // Checks if we have the trait in the cached traits or the record type traits.
        bool TryGetCachedTrait(string tid, out Trait instance)
        {
            // The record type trait cache is keyed by record type trait ID, so this only finds
            // keys that happen to equal such an ID.
            if (_recordTypeTraits.TryGetValue(tid, out var rtt))
            {
                instance = rtt.Trait;
                return true;
            }

            if (_mirusTraits.TryGetValue(tid, out instance))
            {
                return true;
            }

            instance = null!;
            return false;
        }
    }

    /// <summary>
    ///     Gets the trait that represents the specified ELBELIA identifier name.
    /// </summary>
    /// <param name="identifier">The identifier to convert.</param>
    /// <returns>The trait.</returns>
    public ValueTask<Trait?> GetTraitForIdentifier(Identifier identifier)
    {
        return GetTraitForIdentifier(identifier.Name);
    }

    /// <summary>
    ///     Gets the trait that represents the specified ELBELIA identifier name.
    /// </summary>
    /// <param name="identifierDataKey">The identifier to convert.</param>
    /// <returns>The trait.</returns>
    public ValueTask<Trait?> GetTraitForIdentifier(IdentifierDataKey identifierDataKey)
    {
        return GetTraitForIdentifier(identifierDataKey.IdentifierName);
    }

    /// <summary>
    ///     Gets the trait that represents the specified ELBELIA trait or identifier name.
    /// </summary>
    /// <param name="name">The identifier to convert.</param>
    /// <param name="traitType">The type of trait to get.</param>
    /// <returns>The trait.</returns>
    public async ValueTask<Trait?> GetTraitByName(string name, MirusTraitType traitType)
    {
        // Link and any other types are not looked up and give null.
        return traitType switch
        {
            MirusTraitType.Trait => await GetTraitForTrait(name).ConfigureAwait(false),
            MirusTraitType.Identifier or MirusTraitType.Reserved => await GetTraitForIdentifier(name).ConfigureAwait(false),
            _ => null
        };
    }

    /// <summary>
    ///     Gets the trait that represents the specified identifier name.
    /// </summary>
    /// <param name="identifierName">The identifier name.</param>
    /// <returns>The DataSync trait.</returns>
    private async ValueTask<Trait?> GetTraitForIdentifier(string identifierName)
    {
        // We already have this identifier.
        if (_mirusIdentifiers.TryGetValue(identifierName, out var identifierTrait))
        {
            return identifierTrait;
        }

        // Reserved names are checked after identifiers, so a name in both caches resolves to the
        // identifier.
        if (_reservedTraits.TryGetValue(identifierName, out identifierTrait))
        {
            return identifierTrait;
        }

        // Generate the trait ID.
        var identifierTraitId = GetIdentifierId(identifierName);

        // The identifier ID is tried first and the reserved ID second; the one that finds the
        // trait is the one cached.
        identifierTrait = await _dataStorage.LookupAsync<Trait>(identifierTraitId).ConfigureAwait(false);
        if (identifierTrait is null)
        {
            identifierTraitId = GenerateReservedId(identifierName);
            identifierTrait = await _dataStorage.LookupAsync<Trait>(identifierTraitId).ConfigureAwait(false);
        }

        if (identifierTrait is null)
        {
            return null;
        }

        // The cache is chosen from the stored trait's type, not from which ID found it.
        if (identifierTrait.GetMirusTraitType() == MirusTraitType.Reserved)
        {
            _reservedTraits.AddOrUpdate(identifierName, _ => identifierTrait, (_, _) => identifierTrait);
            _reservedTraits.AddOrUpdate(identifierTraitId, _ => identifierTrait, (_, _) => identifierTrait);
        }
        else
        {
            _mirusIdentifiers.AddOrUpdate(identifierName, _ => identifierTrait, (_, _) => identifierTrait);
            _mirusIdentifiers.AddOrUpdate(identifierTraitId, _ => identifierTrait, (_, _) => identifierTrait);
        }

        return identifierTrait;
    }

    /// <summary>
    ///     Saves or updates the the specified ELBELIA <see cref="ELBELIA.Alta.Map.Trait" /> to the template.
    /// </summary>
    /// <param name="trait">The trait to update.</param>
    /// <returns>The <see cref="Trait" />.</returns>
    public async ValueTask<Trait> AddOrUpdateTrait(ELBELIA.Alta.Map.Trait trait)
    {
        var dataSyncTrait = trait.ToDataSyncTrait();
        // An existing trait matches by name or a possible name expectation, and also needs the
        // same data source; otherwise the new trait is added.
        var existing = await _dataStorage.GetOrAdd(dataSyncTrait, true,
                (name, t) => (name == t.Name || t.Expectation?.ExpectName(name) == ValueExpectedResponse.PossibleMatch) &&
                             t.GetTraitDataSource() == dataSyncTrait.GetTraitDataSource())
            .ConfigureAwait(false);

        CacheTrait(existing);
        return existing;
    }

    /// <summary>
    ///     Deletes the specified Mirus ELBELIA <see cref="ELBELIA.Alta.Map.Trait" />.
    /// </summary>
    /// <param name="trait">The <see cref="ELBELIA.Alta.Map.Trait" /> instance to delete.</param>
    public async Task DeleteTrait(Trait trait)
    {
        // Only the Mirus trait cache is cleared; entries in the other trait caches remain.
        _mirusTraits.TryRemove(trait.Name, out _);
        _mirusTraits.TryRemove(trait.Id, out _);
        // Record type traits are matched by trait name or ID and deleted from storage before the
        // trait itself; they stay in the record type trait cache.
        var recordTypeTraits = _recordTypeTraits.Values
            .Where(recordTypeTrait => recordTypeTrait.Trait.Name.Equals(trait.Name) ||
                                      recordTypeTrait.Trait.Id.Equals(trait.Id)).ToList();

        await recordTypeTraits.ForEachAsync(async recordTypeTrait =>
            await _dataStorage.Delete(recordTypeTrait).ConfigureAwait(false)).ConfigureAwait(false);

        await _dataStorage.Delete(trait).ConfigureAwait(false);
    }

    /// <summary>
    ///     Gets the Mirus identifier trait from the trait manager that matches the specified ELBELIA identifier.
    /// </summary>
    /// <param name="identifier">The <see cref="ELBELIA.Alta.Map.Identifier" /> to get or add.</param>
    /// <returns>The Mirus <see cref="Trait" />.</returns>
    public async ValueTask<Trait> GetOrAddIdentifier(Identifier identifier)
    {
        // Identifiers not yet cached are created as identifiers (a reserved type would keep them
        // out of the map's identifier list); a cached one keeps its existing type.
        var traitType = MirusTraitType.Identifier;
        if (_mirusIdentifiers.TryGetValue(identifier.Name, out var cachedTrait) ||
            _reservedTraits.TryGetValue(identifier.Name, out cachedTrait))
        {
            traitType = cachedTrait.GetMirusTraitType() ?? traitType;
        }

        var existingTrait = identifier.ToDataSyncTrait(traitType);
        var result =
            await _dataStorage.GetOrAdd(existingTrait, true,
                    (name, trait) => name == trait.Name || trait.Expectation?.ExpectName(name) == ValueExpectedResponse.PossibleMatch)
                .ConfigureAwait(false);

        CacheTrait(result);
        return result;
    }

    /// <summary>
    ///     Gets the Mirus record type trait from the trait manager that matches the specified record type, trait, and trait
    ///     name.
    /// </summary>
    /// <param name="recordType">The <see cref="TemplateRecordType" /> to get or add.</param>
    /// <param name="trait">The trait to use for the record type.</param>
    /// <param name="traitName">The trait name.</param>
    /// <returns>The Mirus <see cref="RecordTypeTrait" />.</returns>
    public async ValueTask<RecordTypeTrait?> GetRecordTypeTrait(TemplateRecordType recordType, Trait trait,
        string traitName)
    {
        // The raw name is tried first as a record type trait ID, which covers callers that pass a
        // full ID.
        if (_recordTypeTraits.TryGetValue(traitName, out var recordTypeTrait))
        {
            return recordTypeTrait;
        }

        var recordTypeTraitId = GenerateRecordTypeTraitId(GetRecordTypeId(recordType), trait.Id, traitName);
        if (_recordTypeTraits.TryGetValue(recordTypeTraitId, out recordTypeTrait))
        {
            return recordTypeTrait;
        }

        // Remove the record type name from the trait name for old Mirus files.
        traitName = RecordTypeTraitPrefixRegex().Replace(traitName, string.Empty);

        recordTypeTraitId = GenerateRecordTypeTraitId(GetRecordTypeId(recordType), trait.Id, traitName);
        if (_recordTypeTraits.TryGetValue(recordTypeTraitId, out recordTypeTrait))
        {
            return recordTypeTrait;
        }

        recordTypeTrait = await _dataStorage.LookupAsync<RecordTypeTrait>(recordTypeTraitId).ConfigureAwait(false);
        if (recordTypeTrait is null)
        {
            return null;
        }

        // Only the stripped-name ID is used as the cache key.
        _recordTypeTraits.AddOrUpdate(recordTypeTraitId, _ => recordTypeTrait, (_, _) => recordTypeTrait);

        return recordTypeTrait;
    }


    /// <summary>
    ///     Gets the Mirus record type trait from the trait manager that matches the specified record type, trait, and trait
    ///     name.
    /// </summary>
    /// <param name="recordType">The <see cref="TemplateRecordType" /> to get or add.</param>
    /// <param name="traitType">The trait type to use for the record type.</param>
    /// <param name="traitName">The trait name.</param>
    /// <returns>The Mirus <see cref="RecordTypeTrait" />.</returns>
    public async ValueTask<RecordTypeTrait?> GetRecordTypeTrait(TemplateRecordType recordType, MirusTraitType traitType,
        string traitName)
    {
        if (_recordTypeTraits.TryGetValue(traitName, out var recordTypeTrait))
        {
            return recordTypeTrait;
        }

        // Any trait type other than Trait is treated as an identifier here, so a Reserved or Link
        // name gets an "I_" ID, not "R_" or "L_".
        var recordTypeTraitId =
            GenerateRecordTypeTraitId(GetRecordTypeId(recordType), GetTraitId(traitType, traitName), traitName);
        if (_recordTypeTraits.TryGetValue(recordTypeTraitId, out recordTypeTrait))
        {
            return recordTypeTrait;
        }

        // Remove the record type name from the trait name for old Mirus files.
        traitName = RecordTypeTraitPrefixRegex().Replace(traitName, string.Empty);

        recordTypeTraitId =
            GenerateRecordTypeTraitId(GetRecordTypeId(recordType), GetTraitId(traitType, traitName), traitName);
        if (_recordTypeTraits.TryGetValue(recordTypeTraitId, out recordTypeTrait))
        {
            return recordTypeTrait;
        }

        recordTypeTrait = await _dataStorage.LookupAsync<RecordTypeTrait>(recordTypeTraitId).ConfigureAwait(false);
        if (recordTypeTrait is null)
        {
            return null;
        }

        _recordTypeTraits.AddOrUpdate(recordTypeTraitId, _ => recordTypeTrait, (_, _) => recordTypeTrait);

        return recordTypeTrait;
    }

    /// <summary>
    ///     Gets the ID of the cycle data summary record for the specified plot key.
    /// </summary>
    /// <param name="plotKey">The plot key.</param>
    /// <param name="cycleNumber">The cycle number.</param>
    /// <param name="repetitiveId">The current reptitive id.</param>
    /// <returns>The ID of the cycle data summary record.</returns>
    public static string GetCycleDataRecordId(PlotKey plotKey, int cycleNumber, RepetitiveId repetitiveId)
    {
        if (repetitiveId.HasValue)
        {
            // The repetitive date is formatted month-day-year without padding. For example range
            // 3, row 12, cycle 2 and 5 July 2024 give "CycleData_3-12_2_7-5-2024".
            return
                $"{GetRecordTypeId(TemplateRecordType.CycleData)}_{plotKey.PlotRange}-{plotKey.PlotRow}_{cycleNumber}_{repetitiveId.Value.Value.Month}-{repetitiveId.Value.Value.Day}-{repetitiveId.Value.Value.Year}";
        }
        else
        {
            return $"{GetRecordTypeId(TemplateRecordType.CycleData)}_{plotKey.PlotRange}-{plotKey.PlotRow}_{cycleNumber}";
        }
    }

    /// <summary>
    /// Gets the ID of the plot data summary record for the specified plot key.
    /// </summary>
    /// <param name="plotKey">The plot key.</param>
    /// <param name="repetitiveId">The current reptitive id.</param>
    /// <returns>The ID of the plot data summary record.</returns>
    public static string GetPlotDataRecordId(PlotKey plotKey, RepetitiveId repetitiveId)
    {
        if (repetitiveId.HasValue)
        {
            // For example range 3, row 12 and 5 July 2024 give "PlotData_3-12_7-5-2024". Without a
            // repetitive ID the suffix after the row is omitted.
            return
                $"{GetRecordTypeId(TemplateRecordType.PlotData)}_{plotKey.PlotRange}-{plotKey.PlotRow}_{repetitiveId.Value.Value.Month}-{repetitiveId.Value.Value.Day}-{repetitiveId.Value.Value.Year}";
        }
        else
        {
            return $"{GetRecordTypeId(TemplateRecordType.PlotData)}_{plotKey.PlotRange}-{plotKey.PlotRow}";
        }
    }

    /// <summary>
    ///     Gets the ID of the cycle data summary record for the specified plot key.
    /// </summary>
    /// <param name="plotKey">The plot key.</param>
    /// <param name="cycleNumber">The cycle number.</param>
    /// <param name="subCycleNumber">The sub-cycle number.</param>
    /// <param name="repetitiveId">The current reptitive id.</param>
    /// <returns>The ID of the cycle data summary record.</returns>
    public static string GetSubCycleDataRecordId(PlotKey plotKey, int cycleNumber, int subCycleNumber, RepetitiveId repetitiveId)
    {
        if (repetitiveId.HasValue)
        {
            return
                $"{GetRecordTypeId(TemplateRecordType.SubCycleData)}_{plotKey.PlotRange}-{plotKey.PlotRow}_{cycleNumber}_{subCycleNumber}_{repetitiveId.Value.Value.Month}-{repetitiveId.Value.Value.Day}-{repetitiveId.Value.Value.Year}";
        }
        else
        {
            return
                $"{GetRecordTypeId(TemplateRecordType.SubCycleData)}_{plotKey.PlotRange}-{plotKey.PlotRow}_{cycleNumber}_{subCycleNumber}";
        }
    }

    /// <summary>
    /// Anchored only at the start, so dated and undated plot data IDs both match and the date
    /// suffix is ignored. The match ignores case.
    /// </summary>
    [GeneratedRegex("^PlotData_(\\d+)-(\\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex PlotDataRecordIdRegex();

    /// <summary>
    ///     Determines if the record id is a valid plot data record id, and returns the plot key if it is.
    /// </summary>
    /// <param name="plotDataRecordId">The record ID.</param>
    /// <returns>The plot key. Returns <c>null</c> if the record id is not a valid plot data record.</returns>
    public static PlotKey? GetPlotKeyFromPlotDataRecordId(string plotDataRecordId)
    {
        var match = PlotDataRecordIdRegex().Match(plotDataRecordId);

        if (!match.Success)
        {
            return null;
        }

        // The groups hold only digits, but a very long digit run makes Convert.ToInt32 throw
        // OverflowException.
        return new PlotKey(Convert.ToInt32(match.Groups[1].Value), Convert.ToInt32(match.Groups[2].Value));
    }

    /// <summary>
    ///     Compares two plot data records by their sequence number in the specified navigation order. Records with no
    ///     sequence number sort after the numbered ones.
    /// </summary>
    /// <param name="lhs">The first plot data record.</param>
    /// <param name="rhs">The second plot data record.</param>
    /// <param name="navigationOrder">The navigation order whose sequence number is compared.</param>
    /// <returns>A negative number, zero or a positive number as <paramref name="lhs" /> comes first, level or last.</returns>
    public static int ComparePlotDataRecords(IRecord lhs, IRecord rhs, ELBELIA.Alta.Navigation.NavigationOrder navigationOrder)
    {
        var lhsNumber = lhs.GetSequenceNumber(navigationOrder);
        var rhsNumber = rhs.GetSequenceNumber(navigationOrder);
        return (lhsNumber, rhsNumber) switch
        {
            (null, null) => 0,
            (null, _) => 1,
            (_, null) => -1,
            _ => lhsNumber.Value.CompareTo(rhsNumber.Value)
        };
    }

    /// <summary>
    ///     Determines if the specified DataSync trait is a Mirus trait based on it's ID prefix.
    /// </summary>
    /// <param name="traitId">The trait ID.</param>
    /// <returns><c>true</c> if the trait is a Mirus trait; otherwise, <c>false</c>.</returns>
    public static bool IsIdForMirusTrait(string traitId)
    {
        // The check is ordinal-culture-sensitive on the raw prefix only; it does not confirm the
        // trait exists.
        return traitId.StartsWith(MirusTraitTraitPrefix);
    }

    /// <summary>
    ///     Determines if the specified DataSync trait is a Mirus identifier.
    /// </summary>
    /// <param name="traitId">The trait ID.</param>
    /// <returns><c>true</c> if the trait is a Mirus identifier; otherwise, <c>false</c>.</returns>
    public static bool IsIdForMirusIdentifier(string traitId)
    {
        return traitId.StartsWith(MirusIdentifierTraitPrefix);
    }

    /// <summary>
    ///     Gets the ID of the sub-map information record for the specified sub-map name.
    /// </summary>
    /// <param name="subMapName">The sub-map name.</param>
    /// <returns>The ID of the sub-map information record.</returns>
    public static string GetSubMapInfoRecordId(string subMapName)
    {
        // The sub-map name is sanitized, so "North Block" gives "SubMapInfo_NorthBlock".
        return GetRecordTypeId(TemplateRecordType.SubMapInfo) + "_" + SanitizeId(subMapName);
    }

    /// <summary>
    ///     Gets the ID of the field region information record for the specified range/row pair.
    /// </summary>
    /// <param name="startPlotPlosition"></param>
    /// <param name="endPlotPlosition"></param>
    /// <returns>The ID of the field region information record.</returns>
    public static string GetFieldRegionRecordId(PlotPosition startPlotPlosition, PlotPosition endPlotPlosition)
    {
        // For example start 1-1 and end 4-8 give "FieldRegion_1-1_4-8".
        return
            $"{GetRecordTypeId(TemplateRecordType.FieldRegion)}_{startPlotPlosition.Range}-{startPlotPlosition.Row}_{endPlotPlosition.Range}-{endPlotPlosition.Row}";
    }

    /// <summary>
    /// Gets a collection of traits that are custom and not part of the MirusTemplate.
    /// </summary>
    /// <returns>A collection of custom traits.</returns>
    public IEnumerable<Trait> GetCustomTraits()
    {
        return _mirusTraits.Values.Where(IsCustomTrait).Distinct();
    }

    /// <summary>
    /// Helper method to determine if a trait is a Mirus custom trait. These traits can be removed from the application.
    /// </summary>
    /// <param name="trait">The trait to check.</param>
    /// <returns>True if the trait is a Mirus custom trait, false otherwise.</returns>
    private static bool IsCustomTrait(Trait trait)
    {
        // QuickNote is always excluded, so the template's own note trait is not offered for
        // removal.
        return trait.GetTraitDataSource() is TraitDataSource.Keyboard &&
               trait.Id != GetTraitId(TemplateTrait.QuickNote);
    }

    /// <summary>
    ///     Converts the <see cref="MirusTemplate" /> to the Mirus ELBELIA objects and replaces existing ELBELIA objects with the
    ///     equivalent Mirus DataSync objects.
    /// </summary>
    internal async Task StoreTemplate()
    {
        // The creators run in dependency order: record types need nothing, traits take the record
        // type dictionary so link traits can resolve their target, and record type traits take
        // both dictionaries. A missing entry makes the creator throw InvalidOperationException.
        var recordTypes = TemplateRecordTypeDefinitions.Keys.ToDictionary(t => t, t => TemplateRecordTypeCreators[t]());
        var traits =
            TemplateTraitDefinitions.Keys.ToDictionary(t => t, t => TemplateTraitCreators[t](recordTypes));
        var recordTypeTraits = TemplateRecordTypeTraitDefinitions.Keys.ToDictionary(t => t,
            t => TemplateRecordTypeTraitCreators[t](recordTypes, traits));

        // All record types are stored before any trait and all traits before any record type
        // trait, because link traits point at record types and record type traits point at both;
        // reordering the loops would store objects whose targets are not yet present.
        await _dataStorage.DoInTransaction(async t =>
        {
            // Iterate through the created Mirus record types and store the equivalent Mirus DataSync objects.
            foreach (var recordType in recordTypes.Values)
            {
                _ = await _dataStorage.GetOrAdd(recordType).ConfigureAwait(false);
            }

            // Iterate through the created Mirus traits and store the equivalent Mirus DataSync objects.
            foreach (var trait in traits.Values)
            {
                _ = await _dataStorage.GetOrAdd(trait).ConfigureAwait(false);
            }

            // Iterate through the created Mirus record type traits and store the equivalent Mirus DataSync objects.
            foreach (var recordTypeTrait in recordTypeTraits.Values)
            {
                _ = await _dataStorage.GetOrAdd(recordTypeTrait)
                    .ConfigureAwait(false);
            }
        }).ConfigureAwait(false);

        // Gets all the record types and cache them.
        await CacheTemplate().ConfigureAwait(false);
    }

    /// <summary>
    ///     Synchronizes the local caches with the map storage.
    /// </summary>
    internal async Task CacheTemplate()
    {
        // Gets all the existing record type traits from storage.
        var recordTypeTraits = Array.Empty<RecordTypeTrait>() as IEnumerable<RecordTypeTrait>;
        // Union removes duplicates using the record type trait's equality.
        foreach (var type in TemplateRecordTypeDefinitions.Keys)
        {
            recordTypeTraits =
                recordTypeTraits.Union(await _dataStorage.GetRecordTypeTraits(GetRecordTypeId(type))
                    .ConfigureAwait(false));
        }

        // Caches record type traits and their traits.
        foreach (var recordTypeTrait in recordTypeTraits)
        {
            var trait = recordTypeTrait.Trait;
            // Traits are cached from their record type traits, so a trait not used by any template
            // record type is not cached here.
            CacheTrait(trait);
            CacheRecordTypeTrait(recordTypeTrait);
        }

        // Caches record types.
        var recordTypes = await _dataStorage.GetRecordTypes().ConfigureAwait(false);
        foreach (var recordType in recordTypes)
        {
            CacheRecordType(recordType);
        }
    }

    /// <summary>
    ///     Caches the specified <see cref="RecordTypeTrait" /> object.
    /// </summary>
    /// <param name="recordTypeTrait">The <see cref="RecordTypeTrait" /> to cache.</param>
    private void CacheRecordTypeTrait(RecordTypeTrait recordTypeTrait)
    {
        _recordTypeTraits.TryAdd(recordTypeTrait.Id, recordTypeTrait);
    }

    /// <summary>
    ///     Gets the ELBELIA identifier name associated with the specified ID.
    /// </summary>
    /// <param name="traitId">The DataSync Trait ID.</param>
    /// <returns>The ELBELIA identifier name.</returns>
    public async ValueTask<string> GetIdentifierNameFromTraitId(string traitId)
    {
        var identifierTrait = await GetTraitForIdentifier(traitId).ConfigureAwait(false);

        // Falls back to removing every "I_" occurrence in the ID, not only the leading one.
        return identifierTrait?.Name ?? traitId.Replace(MirusIdentifierTraitPrefix, string.Empty);
    }

    /// <summary>
    ///     Gets the ELBELIA trait name associated with the specified ID.
    /// </summary>
    /// <param name="traitId">The DataSync Trait ID.</param>
    /// <returns>The ELBELIA trait name.</returns>
    public async ValueTask<string> GetTraitNameFromTraitId(string traitId)
    {
        var trait = await GetTraitForTrait(traitId).ConfigureAwait(false);
        // Falls back to removing every "T_" occurrence in the ID, not only the leading one.
        return trait?.Name ?? traitId.Replace(MirusTraitTraitPrefix, string.Empty);
    }

    /// <summary>
    ///     Updates the appropriate dictionaries after a new data object has been added.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The data object changed.</param>
    private void WhenDataUpdated(object? sender, DataObjectChangedEventArgs e)
    {
        // Add all new objects to their dictionaries, if they are the right type.
        if (e.ChangeType == ChangeType.Insert)
        {
            foreach (var dataObject in e.DataObjects)
            {
                switch (dataObject)
                {
                    case RecordType recordType:
                    {
                        _recordTypes.TryAdd(recordType.Id, recordType);
                        _recordTypes.TryAdd(recordType.Name, recordType);
                        break;
                    }
                    case Trait trait:
                        switch (trait.GetMirusTraitType())
                        {
                            case MirusTraitType.Identifier:
                                _mirusIdentifiers.TryAdd(trait.Name, trait);
                                _mirusIdentifiers.TryAdd(trait.Id, trait);
                                break;
                            case MirusTraitType.Trait:
                                _mirusTraits.TryAdd(trait.Name, trait);
                                _mirusTraits.TryAdd(trait.Id, trait);
                                break;
                            case MirusTraitType.Reserved:
                                _reservedTraits.TryAdd(trait.Name, trait);
                                _reservedTraits.TryAdd(trait.Id, trait);
                                break;
                            default:
                                _otherTraits.TryAdd(trait.Name, trait);
                                _otherTraits.TryAdd(trait.Id, trait);
                                break;
                        }

                        break;
                    case RecordTypeTrait recordTypeTrait:
                        _recordTypeTraits.TryAdd(recordTypeTrait.Id, recordTypeTrait);
                        break;
                }
            }
        }
    }

    /// <summary>
    ///     Refreshes the cache in the case of a sync, because the other devices may have added records.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The synchronization event.</param>
    private void WhenSyncCompletes(object? sender, SyncCompletedEventArgs e)
    {
        // The handler adds a refresh task to the sync event so records from other devices reach
        // the caches.
        e.AddHandlingTask(CacheTemplate, false);
    }

    [GeneratedRegex(@"^T_")]
    private static partial Regex MirusTraitTraitPrefixRegex();

    /// <summary>
    ///     Determines if the specified trait data is for a Mirus trait.
    /// </summary>
    /// <param name="traitData">The <see cref="ITraitData" /> to check.</param>
    /// <returns>Returns <c>true</c> if the specified trait data is for a Mirus trait; otherwise, <c>false</c>./></returns>
    public bool IsMirusTraitData(ITraitData traitData)
    {
        // Reference data is never treated as Mirus trait data, even if its ID starts with "T_".
        if (traitData.DataType == DataType.Link)
        {
            return false;
        }

        if (MirusTraitTraitPrefixRegex().IsMatch(traitData.TraitId))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    ///     Determines if the specified trait is marked as repetitive in its custom meta data.
    /// </summary>
    /// <param name="trait">The trait to check.</param>
    /// <returns><c>true</c> if the trait is repetitive; otherwise, <c>false</c>.</returns>
    internal static bool IsRepetitiveTrait(Trait? trait)
    {
        // Only a boxed true under the "Repetitive" key counts; a missing key, null metadata or a
        // null trait give false.
        return trait?.MetaData?.CustomMetaData?.GetValueOrDefault("Repetitive") is true;
    }

    /// <summary>
    ///     Defines the templates for record types that are used to generate the <see cref="MirusTemplate" />.
    /// </summary>
    public enum TemplateRecordType
    {
        /// <summary>
        ///     Defines the template for ELBELIA cycle data record.
        /// </summary>
        [TemplateRecordTypeDefinition(AppIcon.Copy, "#888B8D")]
        CycleData,

        /// <summary>
        ///     Defines the template for data capture individual plot record.
        /// </summary>
        [TemplateRecordTypeDefinition(AppIcon.Checklist, "#6cc24a")]
        FieldRegion,

        /// <summary>
        /// Defines the template for harvest session records.
        /// </summary>
        [TemplateRecordTypeDefinition(AppIcon.Layers, "#6cc24a")]
        HarvestSession,

        /// <summary>
        ///     Defines the template for data capture individual plot record.
        /// </summary>
        [TemplateRecordTypeDefinition(AppIcon.Copy, "#888B8D", IsUserCreatable = true)]
        PlotData,

        /// <summary>
        ///     Defines the template for data capture individual plot record.
        /// </summary>
        [TemplateRecordTypeDefinition(AppIcon.Checklist, "#6cc24a")]
        Plot,

        /// <summary>
        ///     Defines the template for ELBELIA sub-cycle data record.
        /// </summary>
        [TemplateRecordTypeDefinition(AppIcon.Copy, "#888B8D")]
        SubCycleData,

        /// <summary>
        ///     Defines the template for ELBELIA sub-map information record.
        /// </summary>
        [TemplateRecordTypeDefinition(AppIcon.Copy, "#888B8D", IsUserCreatable = true)]
        SubMapInfo
    }

    /// <summary>
    ///     Defines a mapping for record type traits that are used to generate the <see cref="MirusTemplate" />.
    /// </summary>
    public enum TemplateRecordTypeTrait
    {
        /// <summary>
        ///     Defines the template for a ELBELIA cycle data record link to plot data.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.CycleData, TemplateTrait.PlotDataLink, Required = true)]
        CycleDataToPlotDataLink,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data cycle number.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.CycleData, TemplateTrait.CycleNumber, Required = true)]
        CycleNumber,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data user flush flag.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.CycleData, TemplateTrait.IsFlush, Required = false)]
        IsFlush,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data sequence number.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.PlotData, TemplateTrait.SequenceNumber, Name = "HarvestSequenceNumber")]
        HarvestSequenceNumber,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data record link to harvest session data.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.PlotData, TemplateTrait.HarvestSessionLink, Required = true)]
        PlotDataToHarvestSessionLink,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data sequence number.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.PlotData, TemplateTrait.SequenceNumber, Name = "NoteTakingSequenceNumber")]
        NoteTakingSequenceNumber,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data observer.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.PlotData, TemplateTrait.Observer)]
        Observer,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data moisture.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.PlotData, TemplateTrait.Moisture, Name = "Moisture")]
        PlotDataMoisture,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data test weight.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.PlotData, TemplateTrait.TestWeight, Name = "TestWeight")]
        PlotDataTestWeight,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data weight.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.PlotData, TemplateTrait.Weight, Name = "Weight")]
        PlotDataWeight,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data record link to plot data.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.PlotData, TemplateTrait.PlotLink, Required = true)]
        PlotDataToPlotLink,

        /// <summary>
        ///     Defines the template for a plot data polygon.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.PlotData, TemplateTrait.PlotPolygon)]
        PlotPolygon,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data quick note.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.PlotData, TemplateTrait.QuickNote)]
        QuickNote,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data repetitive ID.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.PlotData, TemplateTrait.RepetitiveId)]
        RepetitiveId,

        /// <summary>
        ///     Defines the template for a ELBELIA plot status Dictionary Id.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.Plot, TemplateTrait.PlotStatus)]
        PlotStatus,

        /// <summary>
        ///     Defines the template for a ELBELIA plot range id.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.Plot, TemplateTrait.Range)]
        Range,

        /// <summary>
        ///     Defines the template for a ELBELIA plot row id.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.Plot, TemplateTrait.Row)]
        Row,

        /// <summary>
        ///     Defines the template for a ELBELIA plot sub-range.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.Plot, TemplateTrait.Range, Name = "SubRange")]
        SubRange,

        /// <summary>
        ///     Defines the template for a ELBELIA plot sub-row.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.Plot, TemplateTrait.Row, Name = "SubRow")]
        SubRow,

        /// <summary>
        ///     Defines the template for a ELBELIA sub-cycle data record link to cycle data.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.SubCycleData, TemplateTrait.CycleDataLink,
            Required = true)]
        SubCycleDataToCycleDataLink,

        /// <summary>
        ///     Defines the template for a ELBELIA plot data sub cycle number.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.SubCycleData, TemplateTrait.SubCycleNumber,
            Required = true)]
        SubCycleNumber,

        /// <summary>
        ///     Defines the template for a ELBELIA sub-map information end range.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.SubMapInfo, TemplateTrait.Range, Name = "SubMapEndRange")]
        SubMapEndRange,

        /// <summary>
        ///     Defines the template for a ELBELIA sub-map information end row.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.SubMapInfo, TemplateTrait.Row, Name = "SubMapEndRow")]
        SubMapEndRow,

        /// <summary>
        ///     Defines the template for a ELBELIA sub-map information start range.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.SubMapInfo, TemplateTrait.Range, Name = "SubMapStartRange")]
        SubMapStartRange,

        /// <summary>
        ///     Defines the template for a ELBELIA sub-map information start row.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.SubMapInfo, TemplateTrait.Row, Name = "SubMapStartRow")]
        SubMapStartRow,

        /// <summary>
        ///     Defines the template for a ELBELIA sub-map information name.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.SubMapInfo, TemplateTrait.SubMapType)]
        SubMapType,

        /// <summary>
        ///     Defines the template for a ELBELIA field region information.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.FieldRegion, TemplateTrait.FieldRegionGrid)]
        FieldRegionGrid,

        /// <summary>
        ///     Defines the template for a ELBELIA field region AB line flag.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.FieldRegion, TemplateTrait.FieldRegionHasVerticalAbLine)]
        FieldRegionHasVerticalAbLine,

        /// <summary>
        ///     Defines the template for a ELBELIA field region start range.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.FieldRegion, TemplateTrait.Range,
            Name = "FieldRegionStartRange")]
        FieldRegionStartRange,

        /// <summary>
        ///     Defines the template for a ELBELIA field region start row.
        /// </summary>
        [TemplateRecordTypeTraitDefinition(TemplateRecordType.FieldRegion, TemplateTrait.Row,
            Name = "FieldRegionStartRow")]
        FieldRegionStartRow
    }

    [AttributeUsage(AttributeTargets.Field)]
    private sealed class TemplateRecordTypeTraitDefinitionAttribute : Attribute
    {
        public TemplateRecordTypeTraitDefinitionAttribute(TemplateRecordType recordType,
            TemplateTrait trait)
        {
            RecordType = recordType;
            Trait = trait;
        }

        public TemplateRecordType RecordType { get; }

        public TemplateTrait Trait { get; }

        /// <summary>
        /// An empty Name means the record type trait takes the trait's name.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        public bool Required { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    private sealed class TemplateRecordTypeDefinitionAttribute : Attribute
    {
        public TemplateRecordTypeDefinitionAttribute(AppIcon appIcon, string color)
        {
            AppIcon = appIcon;
            Color = color;
        }

        public AppIcon AppIcon { get; }

        public string Color { get; }

        public bool IsUserCreatable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    private sealed class TemplateTraitLinkAttribute : Attribute
    {
        public TemplateTraitLinkAttribute(TemplateRecordType link)
        {
            Link = link;
        }

        public TemplateRecordType Link { get; }
    }

    /// <summary>
    ///     Defines the templates for traits that are used to generate the <see cref="MirusTemplate" />.
    /// </summary>
    /// <remarks>
    ///     Note: Mission Ground Control uses trait ordinals when storing traits. The ordinals must stay consistent.
    ///     This is NOT true of record type traits.
    /// </remarks>
    public enum TemplateTrait
    {
        /// <summary>
        ///     Defines the template for an ELBELIA cycle data link to a plot data record.
        /// </summary>
        [TemplateTraitDefinition(DataType.Link, ValueType = 0, TraitType = MirusTraitType.Link)]
        [TemplateTraitLink(TemplateRecordType.CycleData)]
        CycleDataLink,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data cycle number.
        /// </summary>
        [TemplateTraitDefinition(DataType.Number, TraitType = MirusTraitType.Reserved)]
        CycleNumber,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data field region grid.
        /// </summary>
        [TemplateTraitDefinition(DataType.GeoSpatial, ValueType = 100 /* ZoneMap */, TraitType = MirusTraitType.Reserved)]
        FieldRegionGrid,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data field region has vertical A-B Line flag.
        /// </summary>
        [TemplateTraitDefinition(DataType.Bool, TraitType = MirusTraitType.Reserved)]
        FieldRegionHasVerticalAbLine,

        /// <summary>
        ///     Defines the template for an ELBELIA cycle data link to a harvest session data record.
        /// </summary>
        [TemplateTraitDefinition(DataType.Link, ValueType = 0, TraitType = MirusTraitType.Link)]
        [TemplateTraitLink(TemplateRecordType.HarvestSession)]
        HarvestSessionLink,

        /// <summary>
        ///     Defines the template for an ELBELIA cycle data user flush flag.
        /// </summary>
        [TemplateTraitDefinition(DataType.Bool, TraitType = MirusTraitType.Reserved)]
        IsFlush,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data moisture.
        /// </summary>
        [TemplateTraitDefinition(DataType.Decimal, DataSource = TraitDataSource.Device, RawUnits = "Percent")]
        Moisture,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data Sequence Number.
        /// </summary>
        [TemplateTraitDefinition(DataType.Number, DataSource = TraitDataSource.Device,
            TraitType = MirusTraitType.Reserved)]
        SequenceNumber,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data Observer.
        /// </summary>
        [TemplateTraitDefinition(DataType.Number, DataSource = TraitDataSource.Device,
            TraitType = MirusTraitType.Reserved)]
        Observer,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data link to a plot data record.
        /// </summary>
        [TemplateTraitDefinition(DataType.Link, ValueType = 0, TraitType = MirusTraitType.Link)]
        [TemplateTraitLink(TemplateRecordType.PlotData)]
        PlotDataLink,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data link to a plot record.
        /// </summary>
        [TemplateTraitDefinition(DataType.Link, ValueType = 0, TraitType = MirusTraitType.Link)]
        [TemplateTraitLink(TemplateRecordType.Plot)]
        PlotLink,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data Plot polygon AKA sample area.
        /// </summary>
        [TemplateTraitDefinition(DataType.GeoSpatial, DataSource = TraitDataSource.Device, ValueType = 3)]
        PlotPolygon,

        /// <summary>
        ///     Defines the template for an ELBELIA plot mapped status.
        /// </summary>
        [TemplateTraitDefinition(DataType.String, TraitType = MirusTraitType.Reserved)]
        PlotStatus,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data free text note.
        /// </summary>
        [TemplateTraitDefinition(DataType.String, DataSource = TraitDataSource.Device)]
        QuickNote,

        /// <summary>
        ///     Defines the template for an ELBELIA plot range id.
        /// </summary>
        [TemplateTraitDefinition(DataType.Number, TraitType = MirusTraitType.Reserved)]
        Range,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data repetitive ID.
        /// </summary>
        [TemplateTraitDefinition(DataType.DateTime, TraitType = MirusTraitType.Reserved)]
        RepetitiveId,

        /// <summary>
        ///     Defines the template for an ELBELIA plot row id.
        /// </summary>
        [TemplateTraitDefinition(DataType.Number, TraitType = MirusTraitType.Reserved)]
        Row,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data sub cycle number.
        /// </summary>
        [TemplateTraitDefinition(DataType.Number, TraitType = MirusTraitType.Reserved)]
        SubCycleNumber,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data test weight.
        /// </summary>
        [TemplateTraitDefinition(DataType.Decimal, DataSource = TraitDataSource.Device, RawUnits = "KilogramsPerHectoliter",
            MetricUnits = "KilogramsPerHectoliter", ImperialUnits = "PoundsPerBushel")]
        TestWeight,

        /// <summary>
        ///     Defines the template for an ELBELIA plot data weight.
        /// </summary>
        [TemplateTraitDefinition(DataType.Decimal, DataSource = TraitDataSource.Device, RawUnits = "Grams",
            MetricUnits = "Kilograms", ImperialUnits = "Pounds")]
        Weight,

        /// <summary>
        ///     Defines the template for an ELBELIA sub-map information link.
        /// </summary>
        [TemplateTraitDefinition(DataType.Number, TraitType = MirusTraitType.Reserved)]
        SubMapType
    }

    /// <summary>
    ///     Defines the definition of a Mirus template trait.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    private sealed class TemplateTraitDefinitionAttribute : Attribute
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="TemplateTraitDefinitionAttribute" /> class.
        /// </summary>
        /// <param name="dataType">The type of the data.</param>
        public TemplateTraitDefinitionAttribute(DataType dataType)
        {
            DataType = dataType;
        }

        /// <summary>
        ///     Gets the type of the data.
        /// </summary>
        public DataType DataType { get; }

        /// <summary>
        ///     Gets or sets the synthetic value tyep identifier to use for the trait value type.
        /// </summary>
        /// <value>The synthetic value tyep identifier.</value>
        public int ValueType { get; set; } = -1;

        /// <summary>
        ///     Gets or sets the type of the Mirus Trait.
        /// </summary>
        public MirusTraitType TraitType { get; set; }

        /// <summary>
        ///     Gets or sets the raw value units for the trait value type.
        /// </summary>
        /// <value>The raw value units.</value>
        public string RawUnits { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets the metric units for the trait value type.
        /// </summary>
        /// <value>The metric units.</value>
        public string MetricUnits { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets the imperial units for the trait value type.
        /// </summary>
        /// <value>The imperial units.</value>
        public string ImperialUnits { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets the trait data source.
        /// </summary>
        public TraitDataSource DataSource { get; set; }
    }
}
