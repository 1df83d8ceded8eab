/*
 * Declares typed numeric-field operations that pass values as object: bounds, stepping, character
 * filtering, culture-aware parsing and formatting, conversion, add, subtract, clamp and rounding.
 */
using System;
using System.Globalization;

namespace DorneBex.Wpf.Controls
{
    public interface INumericFieldOperations
    {
        bool IsNullable { get; }

        object HardMinimum { get; }

        object HardMaximum { get; }

        object Next { get; }

        object DefaultStep { get; }

        bool IsFloatingPoint { get; }

        bool IsAllowedCharacter(char input);

        /// <summary>
        /// Follows the .NET Try pattern: success comes back as the bool, and the parsed result
        /// through the out object.
        /// </summary>
        bool TryParse(string input, CultureInfo cultureFormat, out object value);

        bool IsTypeAssignable(Type type);

        object Convert(object value);

        object ConvertNullable(object value);

        object TransformParsedInputToValue(object parsedInput);

        object ConvertValueToInput(object value);

        string FormatToInput(object input, CultureInfo cultureFormat, uint? precision);

        object Add(object value1, object value2);

        object Subtract(object value1, object value2);

        object Clamp(object value, object minimum, object maximum);

        object RoundToPrecision(object value, int precision);
    }
} // DorneBex.Wpf.Controls
