using System;
using System.Globalization;
using System.Windows.Data;

namespace ELBELIA.Alta.Views.Converters
{
	/// <summary>
	/// A converter that formats a double value using a provided format string.
	/// </summary>
	public class DoubleFormatConverter : IValueConverter
	{
		/// <summary>
		/// Holds the exact text the user typed, from the last successful ConvertBack, so the next
		/// Convert echoes it, when the value still matches, rather than reformatting the parsed
		/// number. This keeps partial input like "1." or "2.50" from being rewritten while the user
		/// types.
		/// </summary>
		private string _lastConvertBackString;

		private double _lastConvertBackValue;

		/// <summary>
		/// Converts a double value to a string with the specified format.
		/// </summary>
		/// <param name="value">The double value to be converted.</param>
		/// <param name="targetType">The target type of the conversion.</param>
		/// <param name="parameter">The format string to be used for converting the value. If not provided, the default format string "0.####" will be used.</param>
		/// <param name="culture">The culture information to be used for the conversion.</param>
		/// <returns>The converted string representation of the value, or <c>null</c> if the value is not a double.</returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is not double doubleValue)
			{
				return null;
			}

			string formatString = parameter as string;
			if (string.IsNullOrEmpty(formatString))
			{
				// Keeps up to four decimals and drops trailing zeros, e.g. 3.14159 becomes
				// "3.1416" and 2.0 becomes "2".
				formatString = "0.####";
			}

			// The echoed text wins over the format only once, and only if the value equals the
			// parsed text. It is cleared straight after use, so any later source change is
			// formatted normally, e.g. 2.5 with "0.####" gives "2.5".
			string result = _lastConvertBackString != null && doubleValue.Equals(_lastConvertBackValue)
				? _lastConvertBackString
				: doubleValue.ToString(formatString);
			_lastConvertBackString = null;
			return result;
		}

		/// <summary>
		/// Parses the specified string back to a double value.
		/// </summary>
		/// <param name="value">The value to convert back.</param>
		/// <param name="targetType">The target type to convert back to.</param>
		/// <param name="parameter">The converter parameter.</param>
		/// <param name="culture">The culture information to use for the conversion.</param>
		/// <returns>The value converted back to its original type, or null if the conversion fails.</returns>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is not string stringValue)
			{
				return null;
			}
			// Parses with the current thread culture, not the culture argument. Text that fails to
			// parse returns null and leaves the stored string unchanged.
			if (double.TryParse(stringValue, out double result))
			{
				_lastConvertBackString = stringValue;
				_lastConvertBackValue = result;
				return result;
			}
			return null;
		}
	}
}
