using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;

namespace DorneBex.DataSync.Model.Query;

/// <summary>
/// A trait filter, which filters to records having a particular trait. Optionally, filters on the value if specified.
/// </summary>
/// <param name="TraitId">The Id of the trait to filter against.</param>
/// <param name="Value">An optional value to filter against. If null, just filters to records which have the trait.</param>
public record TraitFilter(string TraitId, object? Value = null) : ITraitFilter
{
    /// <summary>
    /// Used to set display name of filter to reflect relative dates.
    /// </summary>
    private string? _displayName;

    /// <summary>
    /// Backing field for IsDisplayValue; the getter can set it to true from metadata, so it is
    /// never cleared by a display value-type entry.
    /// </summary>
    private bool? _isDisplayValue;

    /// <summary>
    /// A constant representing the <see cref="MetaData"/> 
    /// key value for the computed relative date.
    /// </summary>
    /// <remarks>
    /// Value will be a Unix timestamp in milliseconds
    /// </remarks>
    public const string RelativeDateKey = "relDate";

    /// <summary>
    /// A constant representing the <see cref="MetaData"/> 
    /// key value for the trait name.
    /// </summary>
    public const string TraitNameKey = "t-name";

    /// <summary>
    /// The key for metadata that stores the value type.
    /// </summary>
    private const string ValueTypeKey = "value-type";

    /// <summary>
    /// The valuetype metadata value used to indicate that the filter will filter by traitdata DisplayValue
    /// </summary>
    private const string DisplayValueType = "display";

    /// <summary>
    /// The Id of the record type for the form that this filter belongs to. If null, no record type is known.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? RecordTypeId { get; set; }

    /// <summary>
    /// Write-only setter so a legacy FormId in JSON still populates RecordTypeId, normalized; a
    /// null FormId also clears RecordTypeId.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    internal string? FormId
    {
        set
        {
            RecordTypeId = value?.NormalizeId();
        }
    }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, string>? MetaData { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsActive { get; set; }

    /// <summary>
    /// Reads true whenever MetaData has value-type "display", overriding any false assigned
    /// earlier, and latches that true into the backing field.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsDisplayValue
    {
        get
        {
            if (MetaData?.ContainsKey(ValueTypeKey) == true && MetaData[ValueTypeKey] == DisplayValueType)
            {
                _isDisplayValue = true;
                return _isDisplayValue;
            }

            return _isDisplayValue;
        }
        set { _isDisplayValue = value; }
    }

    /// <summary>
    /// The expected datatype of this filter's Trait 
    /// if the expected datatype was available on filter creation.
    /// </summary>
    /// <remarks>
    /// Some performance enhancements within the query honor
    /// this property if it is available, but it is not guaranteed to always
    /// be populated or accurate, and should not be used for trait veracity validation.
    /// </remarks>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DataType? TraitDataType { get; set; }

    /// <summary>
    /// The comparison to use when checking traits.
    /// </summary>
    public Comparison Comparison { get; set; }

    /// <summary>
    /// The logic to use when chaining this filter to the next filter in the parent <see cref="TraitFilterSearch"/>, <see cref="IsTemplateQuery"/>, 
    /// or <see cref="RecordCollectionQuery"/>.
    /// </summary>
    /// <remarks>
    /// For example, a parent might compute this value to chain with <see cref="DorneBex.DataSync.Model.Logic.LogicOperator.And"/>
    /// normally, but with <see cref="DorneBex.DataSync.Model.Logic.LogicOperator.Or"/> if this filter is last in the list.
    /// </remarks>
    public Logic.LogicOperator ChainLogic { set; get; }

    /// <summary>
    /// The logic to use when applying sub-filters.  If this is not <see langword="null"/>, this filter can have child filters set
    /// on <see cref="NestedFilters"/>.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public Logic.LogicOperator? NestedLogic { get; set; }

    /// <summary>
    /// Child filters when <see cref="NestedLogic"/> is set.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public IReadOnlyList<TraitFilter>? NestedFilters { get; set; }

    /// <summary>
    /// A user friendly name of the TraitFilter based on its Trait and Value.
    /// For example ("Phone Number" == "125-65-6565")
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? DisplayName
    {
        // A relative-date display name is built only when both the relative anchor and the trait
        // name are in MetaData; otherwise the stored name is returned.
        get
        {
            if (MetaData?.ContainsKey(RelativeDateKey) == true &&
                MetaData.ContainsKey(TraitNameKey))
            {
                DateTimeOffset time = GetRelativeAdjustedTime();

                string traitName = MetaData[TraitNameKey];

                // A single nested filter is treated as the upper end of a range, so the name reads
                // "trait start-end" with both dates shifted to the anchor.
                if (NestedFilters?.Count == 1)
                {
                    DateTimeOffset endTime = NestedFilters.First().GetRelativeAdjustedTime();

                    return $"{traitName} {time:d}-{endTime:d}";
                }

                // Only the two greater-than comparisons read as ">"; every other comparison,
                // including equality, is shown as "<".
                if (Comparison == Comparison.GreaterThan ||
                   this.Comparison == Comparison.GreaterThanOrEqual)
                {
                    return $"{traitName} > {time:d}";
                }

                return $"{traitName} < {time:d}";
            }

            return _displayName;
        }
        set
        {
            _displayName = value;
        }
    }

    /// <summary>
    /// An optional relational filter path for editing or presenting data.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public RelationalFilterPath? RelationalPath { get; set; }

    /// <summary>
    /// Return the value to use when comparing with the trait, mapping aliases if needed.
    /// </summary>
    /// <returns>The return value is opaque and should be treated as an Object.</returns>
    public virtual object? GetCompareValue()
    {
        // With a relative anchor, the compare value becomes the shifted time in Unix milliseconds
        // instead of Value; if Value or the anchor cannot convert, the raw Value is used.
        if (MetaData?.ContainsKey(RelativeDateKey) == true)
        {
            try
            {
                DateTimeOffset time = GetRelativeAdjustedTime();

                return time.ToUnixTimeMilliseconds();
            }
            catch (Exception)
            {
            }
        }

        return Value;
    }

    /// <summary>
    /// Value and the relative-date metadata are both read as Unix milliseconds. Throws if either is
    /// missing or not numeric, or if MetaData is null after the key check passes.
    /// </summary>
    private DateTimeOffset GetRelativeAdjustedTime()
    {
        DateTimeOffset time = DateTimeOffset.FromUnixTimeMilliseconds(
                                Convert.ToInt64(Value));

        var relativeDateTime = DateTimeOffset.FromUnixTimeMilliseconds(
                                        Convert.ToInt64(
                                            MetaData?[RelativeDateKey]));

        return time.AdjustToRelativeDate(relativeDateTime);
    }

    /// <summary>
    /// Special case for computing relative date DateTimeOffset value,
    ///
    /// For grouping data by dates, DataSync computes <see cref="ITraitFilter.Value"/> as
    /// a Unix timestamp in milliseconds for the beginning of that date in order to correctly
    /// grab data within that day.
    ///
    /// In the case that group by period is relative for date computations, such as "Last Month",
    /// DataSync will store the date of the relative anchor in order to properly evaluate against
    /// this filter when generating queries.
    /// </summary>
    /// <param name="relativeDateTime"></param>
    public void AddRelativeDateMetaData(
        DateTimeOffset? relativeDateTime = null)
    {
        // MetaData.Add throws if a relative date was already added, so this may be called only
        // once per filter.
        MetaData ??= new Dictionary<string, string>();

        // Stored as a string of Unix milliseconds, defaulting to now, so it survives JSON round
        // trips and matches what GetRelativeAdjustedTime parses.
        MetaData.Add(RelativeDateKey, (relativeDateTime ?? DateTimeOffset.Now).ToUnixTimeMilliseconds().ToString());
    }

    /// <summary>
    /// Retrieves the strongly-typed value from the object.
    /// </summary>
    /// <typeparam name="T">The type of value to retrieve.</typeparam>
    /// <returns>The value.</returns>
    public T? GetValue<T>()
    {
        // Returns Value directly when it already has type T; values deserialized as JSON tokens go
        // through Json.NET conversion, and anything else yields default.
        return Value switch
        {
            // JSON scenario
            T value => value,
            JObject jObject => jObject.Value<T>(),
            JArray jArray => jArray.ToObject<T>(),
            _ => default,
        };
    }
}

/// <summary>
/// Methods to extend the functionality of Trait filters.
/// </summary>
public static class TraitFilterExtensions
{
    /// <summary>
    /// Is the filter filtering against a Viewport (i.e. geospatial view)?
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public static bool IsViewportFilter(this TraitFilter filter)
    {
        // Compares the string form of Value, so a JToken or other object whose ToString is
        // "Viewport" also matches.
        if (filter.Value?.ToString() == "Viewport")
        {
            return true;
        }

        if (filter.MetaData?.ContainsKey("GeoSpatialQuery") == true)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Is the filter a geospatial query, i.e. containing trait data editor viewport?
    /// </summary>
    /// <param name="filter"></param>
    /// <returns></returns>
    public static bool IsGeoSpatialQuery(this TraitFilter filter)
    {
        // Only the presence of the key matters; its value is never read.
        if (filter.MetaData?.ContainsKey("GeoSpatialQuery") == true)
        {
            return true;
        }

        return false;
    }
}
