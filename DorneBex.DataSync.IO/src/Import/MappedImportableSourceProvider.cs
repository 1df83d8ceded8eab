/*
 * Wraps a source provider and caches mapped sources and nested mapped providers by name, each
 * created on first request by GetSourceMap or GetProviderMap. GetSource prefers these caches: a
 * name with both a mapped provider and a mapped source gets a combined object, a provider alone is
 * combined with an empty source, and a mapped source is returned directly. Names with no mapping
 * fall back to the wrapped provider's unmapped source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.IO.Import;

public sealed class MappedImportableSourceProvider(
    IImportableSourceProvider provider, 
    IDataStorage dataStorage, 
    ILogger logger) : IImportableSourceProvider
{
    public IDataStorage DataStorage { get; } = dataStorage;

    private readonly IImportableSourceProvider _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    private readonly ILogger _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    public string Name => _provider.Name;

    /// <summary>
    /// Lists only names that have been mapped so far, not the wrapped provider's names; a name
    /// present in both caches appears once.
    /// </summary>
    public IReadOnlyList<string> Sources
        => _mappedProviders.Keys.Union(_mappedSources.Keys).ToList();

    public ImportOptions Options => _provider.Options;

    public async Task<IImportableSource> GetSource(string name)
    {
        bool hasMappedImportableSource = _mappedSources.TryGetValue(name, out MappedImportableSource? mappedImportableSource);
        bool hasMappedProvider = _mappedProviders.TryGetValue(name, out MappedImportableSourceProvider? mappedProvider);
        // The provider map and the source map share one name, and the combined object exposes
        // both.
        if (hasMappedProvider && hasMappedImportableSource)
            return new CombinedImportableSourceAndProvider(mappedProvider!, mappedImportableSource!);

        if (hasMappedProvider)
            return new CombinedImportableSourceAndProvider(mappedProvider!,
                new EmptyImportableSource(new ImportableSourceDescriptor(mappedProvider!.Name, mappedProvider.Name, string.Empty, null)));
        if(hasMappedImportableSource)
            return mappedImportableSource!;

        if (_mappedSources.TryGetValue(name, out var mappedSource))
            return mappedSource;

        // Unmapped names go to the wrapped provider unchanged, so no field mapping applies to
        // them.
        return await _provider.GetSource(name);
    }

    /// <summary>
    /// Only source maps are dropped; provider maps stay cached.
    /// </summary>
    public void Clear()
    {
        _mappedSources.Clear();
    }

    public async Task<MappedImportableSourceProvider> GetProviderMap(string name)
    {
        if (!_mappedProviders.TryGetValue(name, out var mappedSource))
        {
            var source = await _provider.GetSource(name);
            // Only sources that are themselves providers can be mapped as providers; anything else
            // throws.
            if (source is not IImportableSourceProvider provider)
                throw new ArgumentException("The sepcified source is not a provider");

            mappedSource = new MappedImportableSourceProvider(provider, DataStorage, _logger);
            _mappedProviders.Add(name, mappedSource);
        }
        return mappedSource;
    }

    public async Task<MappedImportableSource> GetSourceMap(string name, Model.RecordType? recordType = default)
    {
        // The record type is used only when the map is first created; later calls with a different
        // record type return the cached map unchanged.
        if (!_mappedSources.TryGetValue(name, out var mappedSource))
        {
            IImportableSource source = await _provider.GetSource(name);
            mappedSource = new MappedImportableSource(source, _logger, recordType, DataStorage);
            _mappedSources.Add(name, mappedSource);
        }
        return mappedSource;
    }

    public Task<ImportableSourceValidationError?> ValidateSource()
    {
        // Always reports no validation error.
        return Task.FromResult<ImportableSourceValidationError?>(default);
    }

    private readonly Dictionary<string, MappedImportableSource> _mappedSources = new();
    private readonly Dictionary<string, MappedImportableSourceProvider> _mappedProviders = new();

}
