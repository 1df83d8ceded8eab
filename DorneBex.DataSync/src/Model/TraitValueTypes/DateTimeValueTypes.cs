using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.TraitValueTypes;

/// <summary>
/// These numbers are stored in ITrait.ValueType, so existing numbers must not be reassigned.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<DateTimeValueTypes>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum DateTimeValueTypes
{
    Default = 0,
    List = 1,
    DateAndTime = 2,
    DateRange = 3,
    Timespan = 4,
    /// <summary>
    /// Kept so that stored traits with value 5 can still be read.
    /// </summary>
    Stopwatch = 5, // Deprecated type ... focus down the stopwatch route, the other is Timespan
    Alarm = 6
}
