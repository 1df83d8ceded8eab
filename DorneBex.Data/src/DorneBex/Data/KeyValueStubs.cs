using System;
using System.Globalization;

namespace DorneBex.Data
{
    /// <summary>
    /// Provides wrapper methods for storing/retrieving key/value pairs.
    /// </summary>
    public static class KeyValueStubs
    {
        /// <summary>
        /// Provides a wrapper for converting a DateTime to its string representation before storing within a key value store.
        /// </summary>
        /// <remarks>Assumes that all <see cref="DateTime"/>s are stored in UTC format.</remarks>
        public static readonly Func<DateTime, string> DateTimeIn = value => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

        /// <summary>
        /// Provides a wrapper for converting a string representation of a DateTime in UTC to its <see cref="DateTime"/> representation after retrieving from a key value store.
        /// </summary>
        public static readonly Func<string, DateTime> DateTimeOut = value => DateTime.ParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        /// <summary>
        /// Provides a wrapper for converting a double to its string representation before storing within a key value store.
        /// </summary>
        public static readonly Func<double, string> DoubleIn = value => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Provides a wrapper for converting a string representation of a double to its double representation after retrieving from a key value store.
        /// </summary>
        public static readonly Func<string, double> DoubleOut = value => string.IsNullOrEmpty(value) ? 0.0 : double.Parse(value, CultureInfo.InvariantCulture);        

        /// <summary>
        /// Provides a wrapper for converting an int to its string representation before storing within a key value store.
        /// </summary>
        public static readonly Func<int, string> IntIn = value => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Provides a wrapper for converting a string representation of a int to its int representation after retrieving from a key value store.
        /// </summary>
        public static readonly Func<string, int> IntOut = value => string.IsNullOrEmpty(value) ? 0 : int.Parse(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Provides a wrapper for converting a nullable double to its string representation before storing within a key value store.
        /// </summary>
        public static readonly Func<double?, string> NullableDoubleIn = value => value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;

        /// <summary>
        /// Provides a wrapper for converting a string representation of a nullable double to its nullable double representation after retrieving from a key value store.
        /// </summary>
        public static readonly Func<string, double?> NullableDoubleOut = value => string.IsNullOrEmpty(value) ? null : double.Parse(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Provides a wrapper for converting a nullable int to its string representation before storing within a key value store.
        /// </summary>
        public static readonly Func<int?, string> NullableIntIn = value => value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;

        /// <summary>
        /// Provides a wrapper for converting a string representation of a nullable int to its nullable int representation after retrieving from a key value store.
        /// </summary>
        public static readonly Func<string, int?> NullableIntOut = value => string.IsNullOrEmpty(value) ? null : int.Parse(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Provides a wrapper for converting a nullable TimeSpan to its string representation before storing within a key value store.
        /// </summary>
        public static readonly Func<TimeSpan?, string> NullableTimeSpanIn = value => value.HasValue ? value.Value.ToString() : string.Empty;

        /// <summary>
        /// Provides a wrapper for converting a string representation of a nullable TimeSpan to its nullable TimeSpan representation after retrieving from a key value store.
        /// </summary>
        public static readonly Func<string, TimeSpan?> NullableTimeSpanOut = value => string.IsNullOrEmpty(value) ? null : TimeSpan.Parse(value);

        /// <summary>
        /// Provides a wrapper for converting a string to its representation before storing within a key value store.
        /// </summary>
        public static readonly Func<string, string> StringIn = value => value;

        /// <summary>
        /// Provides a wrapper for converting a string representation of a string to its representation after retrieving from a key value store.
        /// </summary>
        public static readonly Func<string, string> StringOut = value => value;
        
        /// <summary>
        /// Provides a wrapper for converting a TimeSpan to its string representation before storing within a key value store.
        /// </summary>
        public static readonly Func<TimeSpan, string> TimeSpanIn = value => value.ToString();

        /// <summary>
        /// Provides a wrapper for converting a string representation of a TimeSpan to its TimeSpan representation after retrieving from a key value store.
        /// </summary>
        public static readonly Func<string, TimeSpan> TimeSpanOut = value =>
        {
            // An empty or null string reads back as TimeSpan.Zero.
            if (string.IsNullOrEmpty(value))
            {
                return default;
            }

            // Parsing uses the current culture, while TimeSpanIn writes with the current culture
            // too. Both ends must run under matching cultures.
            return TimeSpan.Parse(value);
        };
    }
}
