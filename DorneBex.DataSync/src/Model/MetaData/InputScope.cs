/*
 * Input scopes naming the kind of text a field expects, from URLs and personal names to dates and
 * telephone numbers. Every member has an explicit number, so reordering members keeps their
 * numbers. In both JSON libraries the value travels as its name instead.
 */
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace DorneBex.DataSync.Model.MetaData;

[JsonConverter(typeof(JsonStringEnumConverter<InputScope>))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter), typeof(CaseInsensitiveEnumConverter))]
public enum InputScope
{
    /// <summary>
    /// Xml through PhraseList take negative numbers, which keeps them apart from the positive text
    /// kinds.
    /// </summary>
    Xml = -4,
    Srgs = -3,
    RegularExpression = -2,
    PhraseList = -1,
    /// <summary>
    /// An unset InputScope field holds 0, which is Default.
    /// </summary>
    Default = 0,
    Url = 1,
    FullFilePath = 2,
    FileName = 3,
    EmailUserName = 4,
    EmailSmtpAddress = 5,
    LogOnName = 6,
    PersonalFullName = 7,
    PersonalNamePrefix = 8,
    PersonalGivenName = 9,
    PersonalMiddleName = 10,
    PersonalSurname = 11,
    PersonalNameSuffix = 12,
    PostalAddress = 13,
    PostalCode = 14,
    AddressStreet = 15,
    AddressStateOrProvince = 16,
    AddressCity = 17,
    AddressCountryName = 18,
    AddressCountryShortName = 19,
    CurrencyAmountAndSymbol = 20,
    CurrencyAmount = 21,
    Date = 22,
    DateMonth = 23,
    DateDay = 24,
    DateYear = 25,
    DateMonthName = 26,
    DateDayName = 27,
    Digits = 28,
    Number = 29,
    OneChar = 30,
    Password = 31,
    TelephoneNumber = 32,
    TelephoneCountryCode = 33,
    TelephoneAreaCode = 34,
    TelephoneLocalNumber = 35,
    Time = 36,
    TimeHour = 37,
    TimeMinorSec = 38,
    NumberFullWidth = 39,
    AlphanumericHalfWidth = 40,
    AlphanumericFullWidth = 41
}
