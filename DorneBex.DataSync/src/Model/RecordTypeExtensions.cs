/*
 * Builds a human-readable name for a record from its trait values. Each public ComputeRecordName
 * overload pairs every trait value with a WrapperTraitDataDisplayValue that formats it by data
 * type and metadata, then passes the list to a private overload that takes the form name from the
 * entries when none is given. The first source to yield text wins: a trait matching the reserved
 * name resource, then the composition in DetermineRecordName, then the form name followed by the
 * current local date and time. GeoSpatial values are flattened to one line with their measure
 * prefixes removed.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using DorneBex.DataSync.Model.TraitValueTypes;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.Model;

public static class RecordTypeExtensions
{
    /// <summary>
    /// GetDisplayValue strips these prefixes wherever they occur, not only at the start, and the
    /// match is case-sensitive.
    /// </summary>
    private static readonly string[] GeoSpatialLabelPrefixes = ["distance: ", "area: ", "perimeter: "];

    /// <summary>
    /// Renders one trait value by switching on the concrete trait data type. Nothing is cached, so
    /// each read of DisplayValue formats the value again, and DetermineRecordName reads it several
    /// times.
    /// </summary>
    private sealed class WrapperTraitDataDisplayValue(RecordTypeTrait recordTypeTrait, RecordType recordType, Trait trait, ITraitData traitData, ILogger logger) : ITraitDataDisplayValue
    {
        private readonly RecordTypeTrait _recordTypeTrait = recordTypeTrait;
        private readonly RecordType _recordType = recordType;
        private readonly Trait _trait = trait;
        private readonly ITraitData _traitData = traitData;
        private readonly ILogger _logger = logger;

        public string? DisplayValue => GetDisplayValue();

        private string? GetDisplayValue()
        {
            switch (_traitData)
            {
                case StringTraitData tdString: return tdString.GetDisplayText();
                case NumberTraitData tdNumber: return tdNumber.GetDisplayText(CultureInfo.CurrentCulture);
                case DecimalTraitData tdDecimal:
                    // Metadata on the record type's trait wins, and the trait's own metadata is
                    // only a fallback. With neither, the culture-only overload formats the value.
                    DecimalTraitMetaData? decimalMetaData = _recordTypeTrait.MetaData?.DecimalMetaData ?? _trait.MetaData?.DecimalMetaData;
                    return decimalMetaData is not null ? tdDecimal.GetDisplayText(decimalMetaData, CultureInfo.CurrentCulture) : tdDecimal.GetDisplayText(CultureInfo.CurrentCulture);
                case DateTimeTraitData tdDate:
                    DateTraitMetaData? dateTraitMetaData = _recordTypeTrait.MetaData?.DateMetaData ?? _trait.MetaData?.DateMetaData;
                    switch (tdDate.ValueType)
                    {
                        // A missing value type is treated as Default, so only the date part is
                        // shown.
                        case null:
                        case DateTimeValueTypes.Default:
                            return dateTraitMetaData is not null ? tdDate.GetDateOnlyDisplayText(dateTraitMetaData, CultureInfo.CurrentCulture) : tdDate.GetDateOnlyDisplayText(CultureInfo.CurrentCulture);
                        case DateTimeValueTypes.DateAndTime:
                            return dateTraitMetaData is not null ? tdDate.GetDisplayText(dateTraitMetaData, CultureInfo.CurrentCulture) : tdDate.GetDisplayText(CultureInfo.CurrentCulture);
                        // The range runs from the first value to the last of the remaining values.
                        // With a single value, LastOrDefault supplies the default as the end.
                        case DateTimeValueTypes.DateRange:
                        case DateTimeValueTypes.Timespan:
                        case DateTimeValueTypes.Stopwatch:
                            return tdDate.GetDateRangeDisplayText(tdDate.Value, tdDate.Values.Skip(1).LastOrDefault(), CultureInfo.CurrentCulture);
                        // This returns null straight away, so unknown date value types never reach
                        // the DisplayText fallback below.
                        default:
                            return null;
                    }
                case BoolTraitData tdBool:
                    // Selectable values follow the same precedence: the record type's trait first,
                    // then the trait.
                    return tdBool.GetDisplayText(_recordTypeTrait.MetaData?.SelectableValues ?? _trait.MetaData?.SelectableValues);
            }
            // Data types not matched above fall back to the data's own DisplayText. A debug entry
            // is logged only when that is null as well.
            if (_traitData.DisplayText is null)
            {
                _logger.LogDebug("Trait data renderer not found for {Type} with data type {TraitDataType}", _traitData.GetType().Name, _trait.DataType);
            }
            return _traitData.DisplayText;
        }
    }

    /// <summary>
    /// The renderer's value comes first and the data's DisplayText second. If both are null, a
    /// StringTraitData with a non-blank raw Value is returned unformatted; otherwise the result is
    /// null.
    /// </summary>
    public static string? GetDisplayValue(this (RecordTypeTrait recordTypeTrait, RecordType recordType, Trait trait, ITraitData traitData, ITraitDataDisplayValue traitRenderer) input)
    {
        string? displayValue = input.traitRenderer.DisplayValue ?? input.traitData.DisplayText;
        if (displayValue is not null)
        {
            // The data type is read from the trait attached to the record type trait, not from the
            // tuple's trait element.
            if (input.recordTypeTrait.Trait.DataType == DataType.GeoSpatial)
            {
                // Example: "distance: 12 m\narea: 3 m2" becomes "distance: 12 m area: 3 m2", then
                // "12 m 3 m2" once the prefixes are removed. A "\r\n" pair turns into two spaces.
                displayValue = Regex.Replace(displayValue, "\r|\n", " ");
                foreach (string prefix in GeoSpatialLabelPrefixes)
                {
                    displayValue = displayValue.Replace(prefix, "");
                }
            }

            return displayValue;
        }
        if (input.traitData is StringTraitData stringTraitData && !string.IsNullOrWhiteSpace(stringTraitData.Value))
            return stringTraitData.Value;
        return null;
    }

    /// <summary>
    /// Uses the name of the record's type as the form name.
    /// </summary>
    public static string GetDefaultRecordName(this Record record)
    {
        return GetDefaultRecordName(record.RecordType.Name);
    }

    public static string GetDefaultRecordName(string formName)
    {
        // DateTime.Now is formatted with the current culture, so month names and AM/PM markers
        // follow it, and the name changes from call to call. At 3:00 PM the time reads "3 PM"
        // because ":00 " is removed; at 3:15 PM it stays "3:15 PM".
        return $"{formName}{DateTime.Now.ToString(" - d MMM yyyy h:mm tt").Replace(":00 ", string.Empty)}";
    }

    /// <summary>
    /// In this overload the trait comes from each trait data, whereas the ITraitData overload below
    /// takes it from the record type trait.
    /// </summary>
    public static string ComputeRecordName(this IEnumerable<(RecordTypeTrait recordTypeTrait, TraitDataBase traitData)> traitData,
        string recordTypeName, ILogger logger)
    {
        List<(RecordTypeTrait recordTypeTrait, RecordType recordType, Trait trait, ITraitData traitData, ITraitDataDisplayValue traitRenderer)> results
            = traitData.Select(item => (item.recordTypeTrait, item.recordTypeTrait.RecordType, item.traitData.Trait, (ITraitData)item.traitData,
                (ITraitDataDisplayValue)new WrapperTraitDataDisplayValue(item.recordTypeTrait, item.recordTypeTrait.RecordType, item.traitData.Trait, item.traitData, logger))).ToList();
        // The list is built once, so every later pass reads the same wrapper instances. The
        // caller's record type name is used as the form name.
        return ComputeRecordName(results, recordTypeName);
    }

    public static string ComputeRecordName(this IEnumerable<(RecordTypeTrait recordTypeTrait, ITraitData traitData)> traitData,
        string recordTypeName, ILogger logger)
    {
        List<(RecordTypeTrait recordTypeTrait, RecordType recordType, Trait trait, ITraitData traitData, ITraitDataDisplayValue traitRenderer)> results
            = traitData.Select(item => (item.recordTypeTrait, item.recordTypeTrait.RecordType, item.recordTypeTrait.Trait, item.traitData,
                (ITraitDataDisplayValue)new WrapperTraitDataDisplayValue(item.recordTypeTrait, item.recordTypeTrait.RecordType, item.recordTypeTrait.Trait, item.traitData, logger))).ToList();
        // As above, the given record type name is the form name.
        return ComputeRecordName(results, recordTypeName);
    }

    /// <summary>
    /// Fetches the record's stored rows and builds a renderer from each row's own trait and record
    /// type. The form name is then derived by the private overload.
    /// </summary>
    public static async Task<string?> ComputeRecordName(this Record? result, IDataStorage storage, ILogger logger)
    {
        IReadOnlyList<RecordData> recordDataResults = await result.FetchRecordData();
        // The sequence stays lazy here; the private overload materialises it once, so each wrapper
        // is created once.
        var input = recordDataResults.Select(item => (item.RecordTypeTrait, item.Record.RecordType, item.Trait, (ITraitData)item.TraitData,
            (ITraitDataDisplayValue)new WrapperTraitDataDisplayValue(item.RecordTypeTrait, item.Record.RecordType, item.Trait, item.TraitData, logger)));
        return ComputeRecordName(input);
    }

    /// <summary>
    /// Takes the first non-null record type name reached through each entry's record type trait as
    /// the form name. With no entries the form name stays null, and the fallback name is then only
    /// the date text.
    /// </summary>
    private static string? ComputeRecordName(this IEnumerable<(RecordTypeTrait recordTypeTrait, RecordType recordType, Trait trait, ITraitData traitData, ITraitDataDisplayValue renderer)> renderers)
    {
        string? formName = null;
        List<(RecordTypeTrait? recordTypeTrait, RecordType recordType, Trait? trait, ITraitData? traitData, ITraitDataDisplayValue traitRenderer)> recordData = renderers.ToList();
        foreach ((RecordTypeTrait? recordTypeTrait, RecordType recordType, Trait? trait, ITraitData? traitData, ITraitDataDisplayValue? traitRenderer) in recordData)
        {
            if (formName is null)
            {
                formName = recordTypeTrait.RecordType.Name;
            }
        }

        return ComputeRecordName(recordData, formName);
    }

    private static string? ComputeRecordName(this IReadOnlyList<(RecordTypeTrait? recordTypeTrait, RecordType recordType, Trait? trait, ITraitData? traitData, ITraitDataDisplayValue traitRenderer)> traitData, string recordTypeName)
    {
        // Each step returns null to hand over to the next. GetDefaultRecordName always returns a
        // string, so some name always results.
        return GetNameTraitValue(traitData) ?? DetermineRecordName(traitData, recordTypeName) ?? GetDefaultRecordName(recordTypeName);
    }

    private static string? GetNameTraitValue(IReadOnlyList<(RecordTypeTrait? recordTypeTrait, RecordType recordType, Trait? trait, ITraitData? traitData, ITraitDataDisplayValue traitRenderer)> renderers)
    {
        // Once any trait is marked as a label, a reserved name trait is ignored and the name is
        // left to DetermineRecordName.
        if (renderers.Any(p => p.recordTypeTrait?.IsLabel == true))
        {
            return null;
        }
        (RecordTypeTrait? recordTypeTrait, RecordType recordType, Trait? trait, ITraitData? traitData, ITraitDataDisplayValue traitRenderer)? match = renderers
            .Cast<(RecordTypeTrait? recordTypeTrait, RecordType recordType, Trait? trait, ITraitData? traitData, ITraitDataDisplayValue traitRenderer)?>().FirstOrDefault(r => ReservedTraits.NameResource!.EqualsIgnoreCase(r?.recordTypeTrait.GetTraitName() ?? string.Empty) ||
                ReservedTraits.NameResource!.EqualsIgnoreCase(r?.recordTypeTrait.GetTraitName() ?? string.Empty) ||
                ReservedTraits.NameResource!.EqualsIgnoreCase(r?.trait.Name ?? string.Empty));
        // The items are cast to a nullable tuple, so FirstOrDefault gives null rather than a
        // default tuple when no trait name matches the reserved name resource (compared ignoring
        // case).
        if (match is null)
        {
            return null;
        }
        // A matching trait without a value yields null here, so the chain moves on to
        // DetermineRecordName.
        return match.Value.GetDisplayValue();
    }

    /// <summary>
    /// Works in two passes. The first pass counts labels and qualifying links, picks a primary link
    /// and a record date, and joins name-like values. The second pass runs only if that leaves
    /// nothing; it joins label and required non-link values and adds the form name, link text or
    /// date where the result is short. Returns null when nothing usable is found.
    /// </summary>
    public static string? DetermineRecordName(this IReadOnlyList<(RecordTypeTrait? recordTypeTrait, RecordType recordType, Trait? trait, ITraitData? traitData, ITraitDataDisplayValue traitRenderer)> recordData, string? formName = null)
    {
        StringBuilder result = new StringBuilder();
        // Counts only link traits that are labels or required.
        int linkCount = 0;
        (RecordTypeTrait? recordTypeTrait, RecordType recordType, Trait? trait, ITraitData? traitData, ITraitDataDisplayValue traitRenderer) primaryLink = default;
        (RecordTypeTrait? recordTypeTrait, RecordType recordType, Trait? trait, ITraitData? traitData, ITraitDataDisplayValue traitRenderer)? recordDate = null;
        // hasLabels becomes true only for a label with a value, whereas countLabels counts every
        // label.
        bool hasLabels = false;
        int countLabels = 0;
        // Set when the second pass skips the record date as the first piece, so the date is
        // appended at the end instead.
        bool skipPrefix = false;
        foreach ((RecordTypeTrait? recordTypeTrait, RecordType recordType, Trait? trait, ITraitData? traitData, ITraitDataDisplayValue? traitRenderer) in recordData)
        {
            // When the caller gives no form name, the first entry's record type name is used.
            if (formName is null)
            {
                formName = recordType.Name;
            }
            if (recordTypeTrait.IsLabel)
            {
                countLabels++;
                string? labelValue = GetDisplayValue((recordTypeTrait, recordType, trait, traitData, traitRenderer));
                if (labelValue is not null)
                {
                    hasLabels = true;
                }
            }
            if (trait.DataType == DataType.Link && (recordTypeTrait.IsLabel || recordTypeTrait.Required))
            {
                // The first qualifying link becomes primary, but a later label link replaces a
                // non-label one. Example: a required link followed by a label link makes the label
                // link primary; a second label link does not replace the first.
                if (linkCount <= 0 || (recordTypeTrait.IsLabel && primaryLink.recordTypeTrait?.IsLabel != true))
                {
                    primaryLink = (recordTypeTrait, recordType, trait, traitData, traitRenderer);
                }
                linkCount++;
            }
            // The first DateTime trait with a rendered value becomes the record date. A later
            // DateTime trait replaces it only if its metadata marks it as the record date, even
            // when that later trait has no value.
            if (recordDate is null && trait.DataType == DataType.DateTime && traitRenderer.DisplayValue is not null)
            {
                recordDate = (recordTypeTrait, recordType, trait, traitData, traitRenderer);
            }
            else if (recordDate is not null && trait.DataType == DataType.DateTime)
            {
                DateTraitMetaData? dateTraitMetadata = recordTypeTrait.GetDateMetaData();
                if (dateTraitMetadata is not null && dateTraitMetadata.IsRecordDate == true)
                {
                    recordDate = (recordTypeTrait, recordType, trait, traitData, traitRenderer);
                }
            }
            // Name-like trait values are joined in order with a space; this runs only while no
            // label with a value has been seen so far.
            if (recordTypeTrait.GetTraitName() is not null && recordTypeTrait.GetTraitName()!.ContainsIgnoreCase(ReservedTraits.NameResource) && !hasLabels)
            {
                // Example: values "A" and then "B" leave "A" and then "A B" in the builder. A null
                // value adds only a space, which Trim removes.
                string? displayValue = GetDisplayValue((recordTypeTrait, recordType, trait, traitData, traitRenderer));
                string newValue = $"{result} {displayValue}";
                result.Clear();
                if (!string.IsNullOrWhiteSpace(newValue))
                {
                    result.Append(newValue.Trim());
                }
            }
        }
        // Any label with a value throws away the name-like text, because labels drive the second
        // pass.
        if (hasLabels)
        {
            result.Clear();
        }
        else if (linkCount == 1 && formName is not null)
        {
            // With exactly one qualifying link that has a value, and no valued labels, the result
            // is the link text plus the form name, and the date when one was found. This happens
            // even if name-like text was collected.
            if (primaryLink.traitRenderer?.DisplayValue is not null)
            {
                return GetRecordTypeNameWithRelationshipDescriptor(formName, recordDate?.traitRenderer!, primaryLink.traitRenderer!);
            }
        }

        skipPrefix = false;
        // The second pass starts only when no name-like text was kept.
        if (result.Length == 0)
        {
            int countValid = 0;
            int countLinkTraits = 0;
            (RecordTypeTrait recordTypeTrait, RecordType recordType, Trait trait, ITraitData traitData, ITraitDataDisplayValue traitRenderer)? lastAddedTrait = null;
            foreach ((RecordTypeTrait recordTypeTrait, RecordType recordType, Trait trait, ITraitData traitData, ITraitDataDisplayValue traitRenderer) in recordData)
            {
                // Labels always take part. Required traits take part only while no label has a
                // value, and required links are left to the primary-link handling.
                if (recordTypeTrait.IsLabel || (!hasLabels && recordTypeTrait.Required && recordTypeTrait.Trait.DataType != DataType.Link))
                {
                    // The record date is skipped only when it would be the first piece; it is
                    // appended at the end instead of leading the name.
                    if (result.Length == 0 && recordDate == (recordTypeTrait, recordType, trait, traitData, traitRenderer) &&
                        recordDate is not null && recordDate.Value.traitRenderer?.DisplayValue is not null)
                    {
                        skipPrefix = true;
                        continue;
                    }
                    string? displayValue = GetDisplayValue((recordTypeTrait, recordType, trait, traitData, traitRenderer));
                    if (displayValue is not null)
                    {
                        // Multi-line or blank values are dropped for required traits. For labels,
                        // line breaks become spaces, and a blank label still counts toward
                        // countValid.
                        if (displayValue.Contains('\n') || string.IsNullOrWhiteSpace(displayValue))
                        {
                            if (!recordTypeTrait.IsLabel)
                            {
                                continue;
                            }
                            displayValue = displayValue.Replace("\r\n", " ").Replace('\n', ' ');
                        }
                        // Consecutive pieces whose trait names both contain "name" are joined by a
                        // space, and all others by " - ". Example: First name A, Last name B, Code
                        // C gives "A B - C".
                        if (lastAddedTrait is not null && lastAddedTrait.Value.recordTypeTrait.GetTraitName()?.ContainsIgnoreCase("name") == true
                            && recordTypeTrait.GetTraitName()?.ContainsIgnoreCase("name") == true)
                        {
                            if (result.Length > 0)
                                result.Append(" ");
                        } else
                        {
                        if (result.Length > 0)
                            result.Append(" - ");
                        }

                        if (recordTypeTrait.Trait.DataType == DataType.Link)
                        {
                            countLinkTraits++;
                        }

                        if (trait.DataType == DataType.Number && trait.ValueType == 4
                            && !string.IsNullOrWhiteSpace(formName))
                        {
                            result.Append(formName + " "); // necessary in case the name consists of a single number, ex. '2'
                        }
                        if (!string.IsNullOrWhiteSpace(displayValue))
                        {
                            result.Append(displayValue);
                        }
                        countValid++;
                        lastAddedTrait = (recordTypeTrait, recordType, trait, traitData, traitRenderer);
                        // Stops once there are at least two pieces and the text is over 30
                        // characters.
                        if (countValid >= 2 && result.Length > 30)
                        {
                            break;
                        }
                    }
                }
            }
            int len = result.Length;
            // If nothing was collected and there is one qualifying link, the link text is used.
            // This needs either no labels at all, or a single label that was skipped as the record
            // date.
            if (len == 0 && linkCount == 1)
            {
                // record just has a label and a link
                // just show the label
                if (primaryLink.traitRenderer?.DisplayValue is not null)
                {
                    if (countLabels == 0 || (countLabels == 1 && skipPrefix))
                    {
                        result.Clear();
                        result.Append(primaryLink.traitRenderer.DisplayValue);
                        len = result.Length;
                    }
                }
            }
            // The string is built only when first read. After a read, the Lazy is replaced after
            // each append so later containment checks see the current text.
            var lazyResult = new Lazy<string>(() => result.ToString());
            // Applies only when the record date was skipped and the text is under 45 characters.
            // The date, with ":00 " removed, is appended at the end.
            if (skipPrefix && len < 45)
            {
                // With no other text and a record date that is not a label, the form name goes
                // before the date.
                if (len == 0 && !recordDate?.recordTypeTrait.IsLabel == true)
                {
                    if (!string.IsNullOrWhiteSpace(formName))
                        result.Append(formName);
                }
                else if (countValid <= 1 && len < 18)
                {
                    // For a single short piece, the link text is added in parentheses unless it is
                    // already contained. Otherwise the form name is added when neither text
                    // contains the other.
                    bool linkAppended = false;
                    if (linkCount == 1)
                    {
                        // record just has a link and a date
                        // and the value in the link is too short to stand alone
                        if (primaryLink.traitRenderer?.DisplayValue is not null)
                        {
                            if (!lazyResult.Value?.ContainsIgnoreCase(primaryLink.traitRenderer!.DisplayValue) == true)
                            {
                                result.Append(" (" + primaryLink.traitRenderer!.DisplayValue + ")");
                                lazyResult = new Lazy<string>(() => result.ToString());
                                linkAppended = true;
                            }
                        }
                    }
                    if (!linkAppended && formName is not null)
                    {
                        if (lazyResult.Value?.ContainsIgnoreCase(formName) != true)
                        {
                            // This reverse check is an ordinal, case-sensitive Contains, unlike
                            // the case-insensitive one above.
                            if (!formName.Contains(lazyResult.Value!))
                            {
                                result.Append(" " + formName);
                                lazyResult = new Lazy<string>(() => result.ToString());
                            }
                        }
                    }
                }
                // we will need to just use the date to get the job done
                result.Append(" " + recordDate?.traitRenderer?.DisplayValue?.Replace(":00 ", string.Empty));
            }
            // When the only piece is a link value, the form name is put in front unless it is
            // already present (compared ignoring case).
            if (countLinkTraits == 1 && countValid == 1 && !string.IsNullOrEmpty(formName))
            {
                if (lazyResult.Value?.ContainsIgnoreCase(formName) != true)
                {
                    // only add the form/moniker name to the result if it does not already exist in the result to prevent duplication
                    result.Insert(0, formName + " - ");
                }
            }
            // Runs independently of the block above and without a containment check. Example: form
            // Visit with one required value 12 gives "Visit - 12".
            if (!hasLabels && countValid == 1 && formName is not null)
            {
                result.Insert(0, formName + " - ");
            }
        }
        // Trim removes the leading space left when the date was appended to empty text.
        string output = result.ToString().Trim();
        if (string.IsNullOrWhiteSpace(output))
        {
            // Blank output with a valued primary link falls back to the link text plus the form
            // name, as in the early return.
            if (primaryLink.traitRenderer?.DisplayValue is not null)
            {
                return GetRecordTypeNameWithRelationshipDescriptor(formName!, recordDate?.traitRenderer!, primaryLink.traitRenderer!);
            }
        }
        // The timestamped default is used only when there is no record date and no valued label.
        // Otherwise blank output returns null, and ComputeRecordName's chain moves on.
        if (recordDate is null && string.IsNullOrEmpty(output) && formName is not null && !hasLabels)
        {
            output = GetDefaultRecordName(formName);
        }
        if (!string.IsNullOrWhiteSpace(output))
            return output;
        return null;
    }

    /// <summary>
    /// Example: link "Site A", form Visit and date text D give "Site A Visit - D". A date renderer
    /// whose value is null still takes this form and ends with " - ".
    /// </summary>
    private static string GetRecordTypeNameWithRelationshipDescriptor(string formName, ITraitDataDisplayValue? dateTrait, ITraitDataDisplayValue? relatedTraitData)
    {
        if (dateTrait is null)
        {
            // return a record type name with the related item name
            return relatedTraitData!.DisplayValue + " " + formName;
        }
        // return a record type name with the related item name and the date of the record
        return relatedTraitData!.DisplayValue + " " + formName + " - " + dateTrait!.DisplayValue;
    }
}
