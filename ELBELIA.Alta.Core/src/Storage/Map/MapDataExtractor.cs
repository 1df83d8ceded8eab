/*
 * Turns stored identifier and trait values for a plot into display strings. A lookup first
 * resolves the requested name against cached lists of known identifier and trait names, using
 * exact, substring or glob matching. It then reads the value through the storage access's cached
 * storage and formats it by data type and units, or with a fixed handler for reserved names.
 * ResetCaches builds the name lists, the trait table and the match cache, so lookups find nothing
 * until it has run. It reruns on every identifier or trait save or delete event, and Dispose
 * detaches those handlers.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Alta.Map;

namespace ELBELIA.Alta.Storage.Map;

public sealed class MapDataExtractor : IMapDataExtractor, IDisposable
{
    /// <summary>
    /// The caches start empty, so every lookup returns an empty string until ResetCaches has filled
    /// the name lists.
    /// </summary>
    public MapDataExtractor(IMapStorageAccess mapStorageAccess)
    {
        _mapStorageAccess = mapStorageAccess ?? throw new ArgumentNullException(nameof(mapStorageAccess));

        _mapStorageAccess.IdentifierDeleted += WhenIdentifierIsDeleted;
        _mapStorageAccess.IdentifierSaved += WhenIdentifierIsSaved;
        _mapStorageAccess.TraitDeleted += WhenTraitIsDeleted;
        _mapStorageAccess.TraitSaved += WhenTraitIsSaved;

        _matches = new();
        _traitMap = new();
    }

    public void Dispose()
    {
        _mapStorageAccess.IdentifierDeleted -= WhenIdentifierIsDeleted;
        _mapStorageAccess.IdentifierSaved -= WhenIdentifierIsSaved;
        _mapStorageAccess.TraitDeleted -= WhenTraitIsDeleted;
        _mapStorageAccess.TraitSaved -= WhenTraitIsSaved;
    }

    /// <summary>
    /// Returns an empty string when no identifier name matches or the stored value is null.
    /// Reserved identifiers are computed from the plot key; all others are read from cached storage
    /// and formatted without units. For example, with known names "Plot" and "Entry" and comparison
    /// Contains, a request for "ent" resolves to "Entry" and reads that identifier for the plot.
    /// </summary>
    public async ValueTask<string> GetIdentifierValue(IdentifierDataKey identifierDataKey,
        StringFilterComparison identifierNameComparison = StringFilterComparison.IsExactly,
        string formatString = "")
    {
        var identifierName = GetDescriptorMatch(identifierDataKey.IdentifierName,
            identifierNameComparison, _identifiers);

        if (string.IsNullOrWhiteSpace(identifierName))
            return string.Empty;

        // The check runs on the resolved name, so a Contains or wildcard request that lands on a
        // reserved name also takes this path.
        if (ReservedIdentifiers.IsReserved(identifierName))
            return await GetReservedIdentifier(identifierName, identifierDataKey.PlotKey).ConfigureAwait(false);

        var identifierData = await _mapStorageAccess.CachedStorage.GetIdentifierData(
            new IdentifierDataKey(identifierName, identifierDataKey.PlotKey)).ConfigureAwait(false);

        return identifierData?.Value == null
            ? string.Empty
            : GetStringValue(identifierData.Value, DevicePropertyUnits.None,
                identifierData.IdentifierType, formatString);
    }

    /// <summary>
    /// A cycle of 0 reads the plot's current data, and any other value reads that cycle's data. A
    /// reserved trait is first formatted by its fixed handler. When that handler yields a blank
    /// string, the value falls through to the generic data-type formatting below.
    /// </summary>
    public async ValueTask<string> GetTraitValue(TraitDataKey traitDataKey,
        StringFilterComparison traitNameComparison = StringFilterComparison.IsExactly,
        int cycle = 0,
        string formatString = "")
    {
        var (trait, traitData) = await GetTraitData(
            traitDataKey, traitNameComparison, cycle).ConfigureAwait(false);

        if (traitData?.Value == null ||
            trait == null)
            return string.Empty;

        // The units come from the resolved trait definition, not from the stored value.
        var units = new DevicePropertyUnits(trait.RawUnit, trait.MetricUnit, trait.EnglishUnit);

        if (ReservedTraits.IsReservedTraitName(trait.Name))
        {
            var reservedString = GetReservedTrait(trait.Name, traitData);

            if (!string.IsNullOrWhiteSpace(reservedString))
                return reservedString;
        }

        return GetStringValue(traitData.Value, units, traitData.DataType, formatString);
    }

    /// <summary>
    /// Resolves, reads and handles reserved traits the same way as the overload above. Non-reserved
    /// values go through the caller's formatter instead of the data-type switch, so the stored data
    /// type and any format string play no part.
    /// </summary>
    public async ValueTask<string> GetTraitValue(TraitDataKey traitDataKey, IDevicePropertyValueFormatter formatter,
        StringFilterComparison traitNameComparison = StringFilterComparison.IsExactly, int cycle = 0)
    {
        if (formatter == null)
            throw new ArgumentNullException(nameof(formatter));

        var (trait, traitData) = await GetTraitData(
            traitDataKey, traitNameComparison, cycle).ConfigureAwait(false);

        if (traitData?.Value == null ||
            trait == null)
            return string.Empty;

        var units = new DevicePropertyUnits(trait.RawUnit, trait.MetricUnit, trait.EnglishUnit);

        if (ReservedTraits.IsReservedTraitName(trait.Name))
        {
            var reservedString = GetReservedTrait(trait.Name, traitData);

            if (!string.IsNullOrWhiteSpace(reservedString))
                return reservedString;
        }

        return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(formatter, units, traitData.Value);
    }

    /// <summary>
    /// Returns (null, null) when the name does not resolve or the resolved name is missing from the
    /// trait table, and callers treat that as an empty result.
    /// </summary>
    private async ValueTask<(Trait trait, TraitData traitData)> GetTraitData(TraitDataKey traitDataKey,
        StringFilterComparison traitNameComparison, int cycle)
    {
        var traitName = GetDescriptorMatch(traitDataKey.TraitName, traitNameComparison, _traits);

        if (string.IsNullOrWhiteSpace(traitName) ||
            !_traitMap.TryGetValue(traitName, out var trait))
            return (null, null);
        
        var repetitiveId = traitDataKey.RepetitiveId;

        if (repetitiveId.IsNone && trait.Repetitive) // this states that if the user didn't specify a repetitive ID in traitData but the trait is repetitive, just use today.
            repetitiveId = RepetitiveId.Today;

        var key = new TraitDataKey(traitName, repetitiveId, traitDataKey.PlotKey);
        // Only a cycle of exactly 0 selects plot data; every other value, negatives included, is
        // passed to GetCycleData unchanged.
        var traitData = cycle == 0 ? await _mapStorageAccess.CachedStorage.GetPlotData(key).ConfigureAwait(false) :
            await _mapStorageAccess.CachedStorage.GetCycleData(key, cycle).ConfigureAwait(false);

        return (trait, traitData);
    }

    /// <summary>
    /// Rebuilds the trait table and both name lists from cached storage, then drops all cached name
    /// matches. A name list is replaced only when storage returns at least one entry.
    /// </summary>
    internal async ValueTask ResetCaches()
    {
        var traits = await _mapStorageAccess.CachedStorage.GetAllTraits().ConfigureAwait(false);
        _traitMap.Clear();

        if (traits != null && traits.Count > 0)
        {
            _traits = traits.Select(t => t.Name).ToList();

            foreach (var t in traits)
                _traitMap.TryAdd(t.Name, t);
        }

        var identifiers = await _mapStorageAccess.CachedStorage.GetAllIdentifiers().ConfigureAwait(false);

        if (identifiers != null && identifiers.Count > 0)
            _identifiers = identifiers.Select(i => i.Name).ToList();

        // Clearing last makes sure no match resolved against the old lists survives the reload.
        _matches?.Clear();
    }

    /// <summary>
    /// Results are cached per (name list, name, comparison), including misses, which are stored as an empty
    /// string, so repeated failed lookups skip the scan until the next reset. An empty candidate
    /// list returns early without caching.
    /// </summary>
    private string GetDescriptorMatch(string descriptorName, StringFilterComparison comparison,
        IList<string> possibleMatches)
    {
        if (possibleMatches.Count == 0)
            return string.Empty;

        // The prefix keeps trait and identifier lookups of the same name apart in one cache. It is
        // chosen by reference identity with the current _traits list, so any other list is keyed
        // as identifiers. For example, "Yield" looked up among traits is keyed as "T:Yield".
        var matchKey = new DescriptorMatch(
            (ReferenceEquals(possibleMatches, _traits) ? "T:" : "I:") + descriptorName, comparison);

        if (_matches.TryGetValue(matchKey, out var descriptor))
            return descriptor;

        // Every comparison ignores case and returns the first candidate in list order. For a glob,
        // the name is regex-escaped, the escaped * and ? become .* and ., and the pattern is
        // anchored. For example, "Plot*" becomes ^Plot.*$, which matches "PlotId" but not
        // "MyPlot".
        descriptor = comparison switch
        {
            StringFilterComparison.IsExactly => possibleMatches.FirstOrDefault(
                i => string.Compare(descriptorName, i, StringComparison.OrdinalIgnoreCase) == 0),
            StringFilterComparison.Contains => possibleMatches.FirstOrDefault(
                i => i.Contains(descriptorName, StringComparison.OrdinalIgnoreCase)),
            StringFilterComparison.GlobWildcard => possibleMatches.FirstOrDefault(
                i => global::System.Text.RegularExpressions.Regex.IsMatch(i,
                    "^" + global::System.Text.RegularExpressions.Regex.Escape(descriptorName).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                    global::System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
            _ => throw new ArgumentOutOfRangeException(nameof(comparison))
        };

        descriptor ??= string.Empty;

        // When two threads resolve the same key at once, the value stored first is kept.
        _matches.TryAdd(matchKey, descriptor);
        return descriptor;
    }

    /// <summary>
    /// Cache key compared by value. The prefixed name is compared case-sensitively, so "yield" and
    /// "Yield" get separate entries even though both resolve to the same candidate.
    /// </summary>
    private class DescriptorMatch
    {
        public DescriptorMatch(string descriptor, StringFilterComparison comparison)
        {
            Descriptor = descriptor;
            Comparison = comparison;
        }

        private StringFilterComparison Comparison { get; }

        private string Descriptor { get; }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;

            // An exact type match is required, so an instance of a subclass never equals a base
            // instance.
            return obj.GetType() == GetType() &&
                   Equals((DescriptorMatch)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the name hash and the comparison value with the multiplier 397;
                // unchecked lets the product wrap instead of throwing on overflow.
                return ((Descriptor != null ? Descriptor.GetHashCode() : 0) * 397) ^ (int)Comparison;
            }
        }

        private bool Equals(DescriptorMatch other)
        {
            return string.Equals(Descriptor, other.Descriptor) &&
                   Comparison == other.Comparison;
        }
    }

    /// <summary>
    /// StdId is calculated from the plot's range and row and formatted in invariant culture.
    /// RangeRow prefers a non-empty stored RangeRow value and otherwise falls back to the
    /// calculated display position. Any other reserved name yields an empty string.
    /// </summary>
    private async ValueTask<string> GetReservedIdentifier(string identifierName, PlotKey plotKey)
    {
        switch (identifierName)
        {
            case "StdId":

                var stdId = _mapStorageAccess.PlotDisplayConverter.CalculateStandardPlotId(
                    new PlotPosition(plotKey.PlotRange, plotKey.PlotRow));

                return stdId.ToString(CultureInfo.InvariantCulture);
            
            case "RangeRow":
                var rangeRowData = await _mapStorageAccess.CachedStorage.GetIdentifierData(
                    new IdentifierDataKey("RangeRow", plotKey)).ConfigureAwait(false);
                var rangeRow = rangeRowData?.Value?.ToString();

                if (!string.IsNullOrEmpty(rangeRow))
                    return rangeRow;
                
                return _mapStorageAccess.PlotDisplayConverter.CalculateDisplayStringPosition(
                    new PlotPosition(plotKey.PlotRange, plotKey.PlotRow));
            
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Weight, HopperWeight and SubSampleWeight share the weight formatter and units, while
    /// Moisture and TestWeight each have their own. All of them ignore the trait's own units. Any
    /// other name returns an empty string, which sends the caller to generic formatting.
    /// </summary>
    private string GetReservedTrait(string reservedTraitName, TraitData traitData)
    {
        switch (reservedTraitName)
        {
            case "Weight":
                return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                    GrainGageDataUnits.WeightDataSourceFormatter, GrainGageDataUnits.WeightDataSourceUnits,
                    traitData.Value);
            
            case "Moisture":
                return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                    GrainGageDataUnits.MoistureDataSourceFormatter, GrainGageDataUnits.MoistureDataSourceUnits,
                    traitData.Value);

            case "TestWeight":
                return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                    GrainGageDataUnits.TestWeightDataSourceFormatter, GrainGageDataUnits.TestWeightDataSourceUnits,
                    traitData.Value);

            case "HopperWeight":
                return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                    GrainGageDataUnits.WeightDataSourceFormatter, GrainGageDataUnits.WeightDataSourceUnits,
                    traitData.Value);
            
            case "SubSampleWeight":
                return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                    GrainGageDataUnits.WeightDataSourceFormatter, GrainGageDataUnits.WeightDataSourceUnits,
                    traitData.Value);

            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Int with no format string passes an empty format, and Float defaults to "0.###". Both
    /// convert the value and hand it to the unit-aware formatter. Any data type outside the four
    /// handled ones throws.
    /// </summary>
    private string GetStringValue(object data, DevicePropertyUnits units, DataType dataType, string formatString)
    {
        switch (dataType)
        {
            case DataType.Int:
                return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                    string.IsNullOrWhiteSpace(formatString) ? string.Empty : formatString, units,
                    Convert.ToInt32(data));

            case DataType.Float:
                return DevicePropertyFormatter.GetConvertedValueAsStringInDisplayUnits(
                    string.IsNullOrWhiteSpace(formatString) ? "0.###" : formatString, units,
                    Convert.ToDouble(data));

            // The value is cast directly, so it must already be a DateTime. Without a format
            // string it uses the current culture's short date.
            case DataType.DateTime:
                return string.IsNullOrWhiteSpace(formatString)
                    ? ((DateTime)data).ToShortDateString()
                    : ((DateTime)data).ToString(formatString);

            case DataType.String:
                return data.ToString() ?? string.Empty;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Each identifier or trait save or delete rebuilds every cache through the event's async
    /// handling, and the other three handlers do the same.
    /// </summary>
    private async void WhenIdentifierIsDeleted(object sender, IdentifierDeletedEventArgs e)
    {
        await e.HandleAsync(ResetCaches).ConfigureAwait(false);
    }

    private async void WhenIdentifierIsSaved(object sender, IdentifierSavedEventArgs e)
    {
        await e.HandleAsync(ResetCaches).ConfigureAwait(false);
    }

    private async void WhenTraitIsDeleted(object sender, TraitDeletedEventArgs e)
    {
        await e.HandleAsync(ResetCaches).ConfigureAwait(false);
    }

    private async void WhenTraitIsSaved(object sender, TraitSavedEventArgs e)
    {
        await e.HandleAsync(ResetCaches).ConfigureAwait(false);
    }
    
    private readonly IMapStorageAccess _mapStorageAccess;
    /// <summary>
    /// Maps a prefixed name and comparison to the resolved name, or to an empty string for a miss.
    /// </summary>
    private readonly ConcurrentDictionary<DescriptorMatch, string> _matches;
    /// <summary>
    /// Resolved trait name to its definition, which supplies the units and the Repetitive flag.
    /// </summary>
    private readonly ConcurrentDictionary<string, Trait> _traitMap;

    private IList<string> _identifiers = new List<string>();

    /// <summary>
    /// Besides listing trait names, the identity of this list picks the "T:" cache prefix in
    /// GetDescriptorMatch.
    /// </summary>
    private IList<string> _traits = new List<string>();
}
