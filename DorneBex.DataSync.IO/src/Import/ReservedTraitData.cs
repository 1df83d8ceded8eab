/*
 * Converts the values of one trait data object to another data type and builds new trait data of
 * that type around a copy of the source trait. Each value is first turned into invariant-culture
 * text. Each target type then tries the value's own runtime type before falling back to parsing
 * that text. A single value that fails to convert makes the whole call return false, and updated
 * keeps whatever it held before.
 */
using System.Globalization;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.TraitData;

namespace DorneBex.DataSync.IO.Import;

/// <summary>
/// Converts trait data read from a source project to the data type of the trait it is imported into.
/// </summary>
internal static class ReservedTraitData
{
    /// <summary>
    /// Converts every value of <paramref name="source"/> to <paramref name="dataType"/>: any value to
    /// text, and text, numbers or yes/no values between each other and to dates where the text
    /// parses. False when a value does not convert or the types have no conversion; the id and
    /// display text are kept.
    /// </summary>
    public static bool TryConvertDataType(TraitDataBase source, DataType dataType, ref TraitDataBase? updated)
    {
        // The `with` copy changes only the data type; the source's own trait keeps its type.
        var trait = source.Trait with { DataType = dataType };
        var values = ((ITraitData)source).GetValues();
        // The texts are built once so the String case and every parse fallback share them; a value
        // that converts to null becomes an empty string, which the parsers then see.
        var texts = values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty).ToArray();

        switch (dataType)
        {
            case DataType.String:
                // Text conversion never fails; with no display text the values are joined, so
                // values 3 and true give "3, True".
                updated = new StringTraitData(trait, source.DisplayText ?? string.Join(", ", texts), texts);
                return true;
            case DataType.Number:
                var numbers = new long[values.Length];
                for (var i = 0; i < values.Length; i++)
                {
                    // A yes/no value becomes 1 or 0; numeric types go through double and the cast
                    // truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
                    if (values[i] is bool boolean)
                        numbers[i] = boolean ? 1 : 0;
                    else if (values[i] is double or float or decimal or int or long)
                        numbers[i] = (long)Convert.ToDouble(values[i], CultureInfo.InvariantCulture);
                    else if (ParsedFieldValue.TryParseNumber(texts[i], out var parsed))
                        numbers[i] = parsed!.Value;
                    else
                        return false;
                }

                updated = new NumberTraitData(trait, source.Id, source.DisplayText, numbers);
                return true;
            case DataType.Decimal:
                var decimals = new double[values.Length];
                for (var i = 0; i < values.Length; i++)
                {
                    // Unlike the Number case, a yes/no value has no direct branch here and depends
                    // on its text parsing as a decimal.
                    if (values[i] is double or float or decimal or int or long)
                        decimals[i] = Convert.ToDouble(values[i], CultureInfo.InvariantCulture);
                    else if (ParsedFieldValue.TryParseDecimal(texts[i], out var parsed))
                        decimals[i] = parsed!.Value;
                    else
                        return false;
                }

                updated = new DecimalTraitData(trait, source.Id, source.DisplayText, decimals);
                return true;
            case DataType.Bool:
                var flags = new bool[values.Length];
                for (var i = 0; i < values.Length; i++)
                {
                    // Only long, int and double are read as numbers here, and any non-zero value
                    // is true, so 0.5 gives true; float and decimal values go through text parsing
                    // instead.
                    if (values[i] is long or int or double)
                        flags[i] = Convert.ToDouble(values[i], CultureInfo.InvariantCulture) != 0;
                    else if (ParsedFieldValue.TryParseBool(texts[i], out var parsed))
                        flags[i] = parsed!.Value;
                    else
                        return false;
                }

                updated = new BoolTraitData(trait, source.Id, source.DisplayText, flags);
                return true;
            case DataType.DateTime:
                var dates = new DateTimeOffset[values.Length];
                for (var i = 0; i < values.Length; i++)
                {
                    // A DateTimeOffset is kept as is; any other value must parse from its
                    // invariant text.
                    if (values[i] is DateTimeOffset offset)
                        dates[i] = offset;
                    else if (ParsedFieldValue.TryParseDateTime(texts[i], out var parsed))
                        dates[i] = parsed!.Value;
                    else
                        return false;
                }

                updated = new DateTimeTraitData(trait, source.Id, source.DisplayText, dates);
                return true;
            // Other targets, such as geometry, links or attachments, have no conversion.
            default:
                return false;
        }
    }
}
