using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Template;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DorneBex.DataSync.Model.TraitValueTypes;

namespace DorneBex.DataSync.Model.TraitData;

/// <summary>
/// Helpers to serialize trait data, resolve link records and format trait values as display text.
/// </summary>
public static class TraitDataExtensions
{
    public static string Serialize(this IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> traitData) =>
        ToSerializableDictionary(traitData).Serialize();

    public static string Serialize(this Dictionary<RecordTypeTrait, TraitDataBase> traitData) =>
        ToSerializableDictionary(traitData).Serialize();

    public static string Serialize(this IReadOnlyDictionary<string, TraitDataBase> traitData) =>
        ToSerializableDictionary(traitData).Serialize();

    internal static string Serialize(this IReadOnlyDictionary<string, TraitDataEntity> traitData) =>
        MetaData.MetaDataBase.Serialize(traitData);

    internal static Dictionary<string, TraitDataEntity> ToTraitDataCache(this IReadOnlyDictionary<string, TraitDataBase> traitData) =>
        traitData.ToDictionary(t => t.Key, t => t.Value.ToSerializableTraitData()!);

    /// <summary>
    /// Keys become the RecordTypeTrait Id, so two keys with the same Id make ToDictionary throw.
    /// </summary>
    internal static Dictionary<string, TraitDataEntity> ToTraitDataCache(this IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> traitData) =>
        traitData.ToDictionary(t => t.Key.Id, t => t.Value.ToSerializableTraitData()!);

    internal static Dictionary<string, TraitDataEntity> ToSerializableDictionary(this IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> traitData) =>
        traitData.ToDictionary(kv => kv.Key.Id, kv => kv.Value.ToSerializableTraitData()!);

    internal static Dictionary<string, TraitDataEntity> ToSerializableDictionary(this IReadOnlyDictionary<string, TraitDataBase> traitData) =>
        traitData.ToDictionary(kv => kv.Key, kv => kv.Value.ToSerializableTraitData()!);

    internal static Dictionary<string, TraitDataEntity> ToSerializableDictionary(this Dictionary<RecordTypeTrait, TraitDataBase> traitData) =>
        traitData.ToDictionary(kv => kv.Key.Id, kv => kv.Value.ToSerializableTraitData()!);

    internal static string Serialize(this Dictionary<string, TraitDataBase> traitData) =>
        ToSerializableDictionary(traitData).Serialize();

    internal static string Serialize(this Dictionary<string, TraitDataEntity> traitData) =>
        MetaData.MetaDataBase.Serialize(traitData);

    internal static Dictionary<string, TraitDataEntity> ToSerializableDictionary(this Dictionary<string, TraitDataBase> traitData) =>
        traitData.ToDictionary(kv => kv.Key, kv => kv.Value.ToSerializableTraitData()!);

    /// <summary>
    /// The null-forgiving operators at the call sites assume ToEntity returns an entity for every
    /// item stored.
    /// </summary>
    private static TraitDataEntity? ToSerializableTraitData(this TraitDataBase traitData) => traitData.ToEntity();

    /// <summary>
    /// Gets the ID of the <see cref="Link"/> that was created for the <see cref="StringTraitData"/> in the <see cref="LinkTraitData"/>.
    /// </summary>
    /// <param name="linkData">The <see cref="LinkTraitData"/>.</param>
    /// <param name="index">The index of the <see cref="StringTraitData"/> in the <see cref="LinkTraitData"/>.</param>
    /// <returns>The <see cref="Link"/> ID.</returns>
    public static string GetLinkId(this RecordData<LinkTraitData> linkData, int index) =>
        Link.GenerateLinkId(linkData.RecordTypeTrait.Id, linkData.Record.Id, linkData.TraitData.Values[index], index);

    /// <summary>
    /// Gets the <see cref="Link"/> that was created for the <see cref="StringTraitData"/> in the <see cref="LinkTraitData"/>.
    /// </summary>
    /// <param name="linkData">The <see cref="LinkTraitData"/>.</param>
    /// <param name="index">The index of the <see cref="StringTraitData"/> in the <see cref="LinkTraitData"/>.</param>
    /// <returns>The <see cref="Link"/> associated with the value.</returns>
    /// <remarks>You should not normally need to call this method unless you are implementing a project that performs custom handling for link data.</remarks>
    public static Task<Link?> GetLink(this IDataStorage storage, RecordData<LinkTraitData> linkData, int index) =>
        GetLink(linkData, index, storage);

    /// <summary>
    /// Gets the <see cref="Link"/> that was created for the <see cref="StringTraitData"/> in the <see cref="LinkTraitData"/>.
    /// </summary>
    /// <param name="linkData">The <see cref="LinkTraitData"/>.</param>
    /// <param name="index">The index of the <see cref="StringTraitData"/> in the <see cref="LinkTraitData"/>.</param>
    /// <param name="storage">The <see cref="IDataStorage"/> containing the <see cref="Link"/> instance.</param>
    /// <returns>The <see cref="Link"/> associated with the value.</returns>
    /// <remarks>You should not normally need to call this method unless you are implementing a project that performs custom handling for link data.</remarks>
    public static async Task<Link?> GetLink(this RecordData<LinkTraitData> linkData, int index, IDataStorage storage)
    {
        // The link ID is built from the trait, the record, the value at the index and the index.
        // An index outside Values throws here.
        var linkId = linkData.GetLinkId(index);
        var link = await storage.LookupAsync<Link>(linkId);
        if (link == null)
        {
            // Sometimes the link ID SHOULD be present, but is not, so we try again with empty index to see if we can return a link. It may not be correct, but it will likely return the referenced record.
            storage.Logger.LogDebug("Fallback link lookup");
            // The fallback key is built from TargetRecordId instead of the indexed value. Its
            // result may be null as well.
            link = await storage.LookupAsync<Link>(Link.GenerateLinkIdOld(linkData.RecordTypeTrait.Id, linkData.Record.Id, linkData.TraitData.TargetRecordId, index));
        }

        return link;
    }

    /// <summary>Gets the value to display for a <see cref="StringTraitData">string trait</see> in a <see cref="DataGrid"/> cell, taking into account the optional <see cref="StringTraitData.DisplayText">display text</see>.</summary>
    /// <param name="traitData">The string trait data.</param>
    /// <returns>The text to display</returns>
    public static string GetDisplayText(this StringTraitData traitData)
    {
        var displayText = traitData.DisplayText;
        // A select list shows its display text even when blank, as long as it is not null. Other
        // types fall back to the raw value when the display text is blank.
        return !string.IsNullOrWhiteSpace(displayText) || traitData.ValueType.GetValueOrDefault() == StringValueTypes.SelectList ? (displayText ?? traitData.Value) : traitData.Value;
    }

    /// <summary>Gets the value to display for a <see cref="NumberTraitData">number trait</see> in a <see cref="DataGrid"/> cell, using the specified formatter.</summary>
    /// <param name="traitData">The number trait data.</param>
    /// <param name="formatProvider">The format provider used when converting the value to a string.  If null, then <see cref="CultureInfo.CurrentCulture"/> will be used.</param>
    /// <returns>The text to display</returns>
    public static string GetDisplayText(this NumberTraitData traitData, IFormatProvider? formatProvider = null) => traitData.Value.ToString(formatProvider);

    /// <summary>Gets the value to display for a <see cref="DecimalTraitData">decimal trait</see> in a <see cref="DataGrid"/> cell, using the specified formatter.</summary>
    /// <param name="traitData">The decimal trait data.</param>
    /// <param name="metaData">The <see cref="DecimalTraitMetaData"/> that describes how to format and validate the <see cref="DecimalTraitData"/>.</param>
    /// <param name="formatProvider">The format provider used when converting the value to a string.  If null, then <see cref="CultureInfo.CurrentCulture"/> will be used.</param>
    /// <returns>The text to display</returns>
    public static string GetDisplayText(this DecimalTraitData traitData, DecimalTraitMetaData metaData, IFormatProvider? formatProvider = null)
    {
        // A null precision format falls back to default number formatting.
        var precisionFormat = metaData.GetPrecisionFormat();
        return precisionFormat is null 
            ? traitData.Value.ToString(formatProvider) : traitData.Value.ToString(precisionFormat, formatProvider);
    }

    /// <summary>Gets the value to display for a <see cref="DecimalTraitData">decimal trait</see> in a <see cref="DataGrid"/> cell, using the specified formatter.</summary>
    /// <param name="traitData">The decimal trait data.</param>
    /// <param name="formatProvider">The format provider used when converting the value to a string.  If null, then <see cref="CultureInfo.CurrentCulture"/> will be used.</param>
    /// <returns>The text to display</returns>
    public static string GetDisplayText(this DecimalTraitData traitData, IFormatProvider? formatProvider = null)
    {
        formatProvider ??= CultureInfo.CurrentCulture;
        return traitData.Value.ToString(formatProvider);
    }

    /// <summary>Gets the value to display for a <see cref="DecimalTraitData">decimal trait</see> in a <see cref="DataGrid"/> cell, using the specified formatter.</summary>
    /// <param name="traitData">The decimal trait data.</param>
    /// <param name="precisionFormat">The precision format, where 0 is formatted as "F0", 1 is formatted as "F1", and so on.</param>
    /// <param name="formatProvider">The format provider used when converting the value to a string.  If null, then <see cref="CultureInfo.CurrentCulture"/> will be used.</param>
    /// <returns>The text to display</returns>
    public static string GetDisplayText(this DecimalTraitData traitData, string? precisionFormat, IFormatProvider? formatProvider = null)
    {
        formatProvider ??= CultureInfo.CurrentCulture;
        // A blank format string falls back to default formatting instead of throwing a
        // FormatException.
        return string.IsNullOrWhiteSpace(precisionFormat)
            ? traitData.Value.ToString(formatProvider) 
            : traitData.Value.ToString(precisionFormat, formatProvider);
    }

    /// <summary>Gets the value to display for a <see cref="DateTimeTraitData">date trait</see> in a <see cref="DataGrid"/> cell, using the specified formatter.</summary>
    /// <param name="traitData">The date trait data.</param>
    /// <param name="formatProvider">The format provider used when converting the value to a string.  If null, then <see cref="CultureInfo.CurrentCulture"/> will be used.</param>
    /// <returns>The text to display</returns>
    public static string GetDisplayText(this DateTimeTraitData traitData, IFormatProvider? formatProvider = null)
    {
        formatProvider ??= CultureInfo.CurrentCulture;
        // The "g" pattern gives a short date and time in local time, e.g. "3/4/2024 2:05 PM" in
        // en-US.
        return traitData.Value.ToLocalTime().ToString("g", formatProvider);
    }

    /// <summary>Gets the value to display for a <see cref="DateTimeTraitData">date trait</see> in a <see cref="DataGrid"/> cell, using the specified formatter.</summary>
    /// <param name="traitData">The date trait data.</param>
    /// <param name="metaData">The <see cref="DateTraitMetaData"/> that describes how to format the <see cref="DateTimeTraitData"/>.</param>
    /// <param name="formatProvider">The format provider used when converting the value to a string.  If null, then <see cref="CultureInfo.CurrentCulture"/> will be used.</param>
    /// <returns>The text to display</returns>
    public static string GetDisplayText(this DateTimeTraitData traitData, DateTraitMetaData metaData, IFormatProvider? formatProvider = null)
    {
        formatProvider ??= CultureInfo.CurrentCulture;

        if (metaData is not null)
        {
            if (metaData.DisplayAsTimeAgo == true)
            {
                // Positive for past values and negative for future ones.
                var age = DateTimeOffset.UtcNow - traitData.Value;
                // Ages over two days use a days or years phrase; shorter ages use the finer
                // time-ago text.
                return age.TotalDays > 2
                        ? $"{traitData.Value.ToLocalTime().ToString("g", formatProvider)} ({age.ToDaysOrYearsAgo(null)})"
                        : $"{traitData.Value.ToLocalTime().ToString("g", formatProvider)} ({traitData.Value.GetTimeAgo((IFormatProvider?)null)})";
            }
        }

        // Without metadata or time-ago display this gives plain "g" local formatting.
        return traitData.GetDisplayText(formatProvider) ?? traitData.DisplayText;

    }

    /// <summary>Gets the date-only value to display for a <see cref="DateTimeTraitData">date trait</see> in a <see cref="DataGrid"/> cell, using the specified formatter.</summary>
    /// <param name="traitData">The date trait data.</param>
    /// <param name="formatProvider">The format provider used when converting the value to a string.  If null, then <see cref="CultureInfo.CurrentCulture"/> will be used.</param>
    /// <returns>The text to display</returns>
    public static string GetDateOnlyDisplayText(this DateTimeTraitData traitData, IFormatProvider? formatProvider = null) => traitData.Value.ToString("d", formatProvider);

    /// <summary>Gets the date-only value to display for a <see cref="DateTimeTraitData">date trait</see> in a <see cref="DataGrid"/> cell, using the specified formatter.</summary>
    /// <param name="traitData">The date trait data.</param>
    /// <param name="metaData">The <see cref="DateTraitMetaData"/> that describes how to format the <see cref="DateTimeTraitData"/>.</param>
    /// <param name="formatProvider">The format provider used when converting the value to a string.  If null, then <see cref="CultureInfo.CurrentCulture"/> will be used.</param>
    /// <returns>The text to display</returns>
    public static string GetDateOnlyDisplayText(this DateTimeTraitData traitData, DateTraitMetaData metaData, IFormatProvider? formatProvider = null)
    {
        // Null metadata is treated the same as DisplayAsTimeAgo being off.
        if (metaData?.DisplayAsTimeAgo != true)
        {
            return traitData.GetDateOnlyDisplayText(formatProvider);
        }

        // Both sides are reduced to calendar dates, so the age is whole days. A value from late
        // yesterday already counts as one day.
        var age = DateTime.Now.Date - traitData.Value.Date;
        var ageString = age.ToDaysOrYearsAgo(formatProvider);

        return $"{traitData.Value.ToString("d", formatProvider)} ({ageString})";
    }

    /// <summary>Gets the date-range value to display for a <see cref="DateTimeTraitData">date trait</see> in a <see cref="DataGrid"/> cell, using the specified formatter.</summary>
    /// <param name="traitData">The date trait data.</param>
    /// <param name="startData">The start date for the range display.</param>
    /// <param name="endDate">The end date for the range display.</param>
    /// <param name="formatProvider">The format provider used when converting the value to a string.  If null, then <see cref="CultureInfo.CurrentCulture"/> will be used.</param>
    /// <returns>The text to display</returns>
    public static string GetDateRangeDisplayText(this DateTimeTraitData traitData, DateTimeOffset? startData, DateTimeOffset? endDate, IFormatProvider? formatProvider = null)
    {
        // Without both bounds the stored display text is returned, and it may be null.
        if (endDate == null || startData == null)
        {
            return traitData.DisplayText!;
        }

        var range = endDate.Value - startData.Value;

        // A range under one day, including a negative one, prints "0d". From 1 to 399 days it
        // prints whole days, e.g. 45.7 days gives "45d". From 400 days it prints years to one
        // decimal, e.g. 730 gives "2.0y".
        return range.TotalDays switch
        {
            < 1 => "0d",
            >= 1 and < 400 => $"{((int)range.TotalDays).ToString("N0", formatProvider)}d",
            _ => $"{(range.TotalDays / 365).ToString("N1", formatProvider)}y",
        };
    }

    /// <summary>Gets the value to display for a <see cref="BoolTraitData">bool trait</see> in a <see cref="DataGrid"/> cell, using the specified formatter.</summary>
    /// <param name="traitData">The bool trait data.</param>
    /// <param name="selectableValues">An array of string values used to display options for when the <see cref="BoolTraitData.Value"/> is true and false.</param>
    /// <returns>The text to display</returns>
    public static string GetDisplayText(this BoolTraitData traitData, string[]? selectableValues)
    {
        var boolVal = traitData.Value;

        if (boolVal)
        {
            // The last option labels true and the first labels false. A one-item array labels both
            // the same.
            if (selectableValues?.LastOrDefault() is string trueLabel)
            {
                return trueLabel;
            }
        }
        else
        {
            if (selectableValues?.FirstOrDefault() is string falseLabel)
            {
                return falseLabel;
            }
        }

        // With no options, or a null option, the stored display text is used.
        return traitData.DisplayText!;
    }

}
