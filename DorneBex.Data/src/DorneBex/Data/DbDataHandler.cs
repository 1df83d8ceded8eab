using System;
using System.Data;
using DorneBex.Core.Data;

namespace DorneBex.Data
{
    /// <summary>
    /// Contains helper methods for reading the results of queries.
    /// </summary>
    public static class DbDataHandler
    {
        /// <summary>
        /// Gets the boolean value at the specified ordinal.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Defaults to false when the value is DBNull.</returns>
        public static bool GetBoolean(int ordinal, IDataRecord record)
        {
            // DBNull reads as false, so a null column and a stored false cannot be told apart.
            return !record.IsDBNull(ordinal) && record.GetBoolean(ordinal);
        }

        /// <summary>
        /// Gets the boolean value from the object.
        /// </summary>
        /// <param name="value">The object cast from a nullable Int64.</param>
        /// <returns>True when the value is "1".</returns>
        public static bool GetBoolean(long value)
        {
            // Only exactly 1 counts as true; 2 or -1 read as false.
            return value == 1L;
        }

        /// <summary>
        /// Gets the boolean value from the object.
        /// </summary>
        /// <param name="value">The object cast from a nullable Int32.</param>
        /// <returns>True when the value is "1".</returns>
        public static bool GetBoolean(int value)
        {
            return value == 1;
        }

        /// <summary>
        /// Gets the byte array at the specified ordinal.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns an empty array when the value is DBNull.</returns>
        public static byte[] GetByteArray(int ordinal, IDataRecord record)
        {
            if (record.IsDBNull(ordinal))
            {
                return Array.Empty<byte>();
            }

            // A non-null value that is not a byte array comes back as null, not as an empty array.
            return record.GetValue(ordinal) as byte[];
        }

        /// <summary>
        /// Gets the DateTime value from the object.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns the minimum date if the value is DBNull.</returns>
        public static DateTime GetDateTime(int ordinal, IDataRecord record)
        {
            // DBNull yields DateTime.MinValue, year 1. That date falls outside the range accepted
            // by IsValidDateTime.
            DateTime dtm = default; // min value

            if (!record.IsDBNull(ordinal))
            {
                dtm = record.GetDateTime(ordinal);
            }

            return dtm;
        }

        /// <summary>
        /// Gets the double value at the specified ordinal.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns 0.0 when the value is DBNull.</returns>
        public static double GetDouble(int ordinal, IDataRecord record)
        {
            // DBNull yields 0.0, so a null column and a stored zero cannot be told apart. Use
            // GetNullableDouble to keep null.
            double d = 0.0;

            if (!record.IsDBNull(ordinal))
            {
                d = record.GetDouble(ordinal);
            }

            return d;
        }

        /// <summary>
        /// Gets the Guid value at the specified ordinal.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns Guid.Empty when the value is DBNull.</returns>
        public static Guid GetGuid(int ordinal, IDataRecord record)
        {
            // DBNull yields Guid.Empty. Use GetNullableGuid when null must stay distinct.
            Guid id = Guid.Empty;

            if (!record.IsDBNull(ordinal))
            {
                id = record.GetGuid(ordinal);
            }

            return id;
        }

        /// <summary>
        /// Gets the Int16 value at the specified ordinal.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns 0 when the value is DBNull.</returns>
        public static short GetInt16(int ordinal, IDataRecord record)
        {
            // DBNull yields 0, so a null column and a stored zero cannot be told apart.
            short i = 0;

            if (!record.IsDBNull(ordinal))
            {
                i = record.GetInt16(ordinal);
            }

            return i;
        }

        /// <summary>
        /// Gets the Int32 value at the specified ordinal.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns 0 when the value is DBNull.</returns>
        public static int GetInt32(int ordinal, IDataRecord record)
        {
            // DBNull yields 0, so a null column and a stored zero cannot be told apart. Use
            // GetNullableInt32 to keep null.
            int i = 0;

            if (!record.IsDBNull(ordinal))
            {
                i = record.GetInt32(ordinal);
            }

            return i;
        }

        /// <summary>
        /// Gets the double? value at the specified ordinal.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns null when the value is DBNull.</returns>
        public static double? GetNullableDouble(int ordinal, IDataRecord record)
        {
            double? d = null;

            if (!record.IsDBNull(ordinal))
            {
                d = record.GetDouble(ordinal);
            }

            return d;
        }

        /// <summary>
        /// Gets the Guid? value at the specified ordinal.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns null when the value is DBNull.</returns>
        public static Guid? GetNullableGuid(int ordinal, IDataRecord record)
        {
            Guid? id;
            if (record.IsDBNull(ordinal))
            {
                id = null;
            }
            else
            {
                id = record.GetGuid(ordinal);
            }

            return id;
        }

        /// <summary>
        /// Gets the Int16? value at the specified ordinal.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns null when the value is DBNull.</returns>
        public static short? GetNullableInt16(int ordinal, IDataRecord record)
        {
            short? i;
            if (record.IsDBNull(ordinal))
            {
                i = null;
            }
            else
            {
                i = record.GetInt16(ordinal);
            }

            return i;
        }

        /// <summary>
        /// Gets the Int32? value at the specified ordinal.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns null when the value is DBNull.</returns>
        public static int? GetNullableInt32(int ordinal, IDataRecord record)
        {
            int? i;
            if (record.IsDBNull(ordinal))
            {
                i = null;
            }
            else
            {
                i = record.GetInt32(ordinal);
            }

            return i;
        }

        /// <summary>
        /// Gets the Int32? value from the object.
        /// </summary>
        /// <param name="value">The object cast from a nullable Int32.</param>
        /// <returns>Returns null when the value is DBNull.</returns>
        public static int? GetNullableInt32(object value)
        {
            // Only DBNull maps to null. A plain null goes to Convert.ToInt32, which returns 0.
            if (DBNull.Value == value)
            {
                return null;
            }

            // Convert.ToInt32 rounds fractions to the nearest even number, so 2.5 becomes 2. It
            // throws on values outside the Int32 range.
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Gets the string value at the specified ordinal.
        /// </summary>
        /// <param name="ordinal">The zero-based ordinal of the field.</param>
        /// <param name="record">Contains the data conversion methods..</param>
        /// <returns>Returns null when the value is DBNull.</returns>
        public static string GetString(int ordinal, IDataRecord record)
        {
            string s = null;

            if (!record.IsDBNull(ordinal))
            {
                s = record.GetString(ordinal);
            }

            return s;
        }

        /// <summary>
        /// Gets the string value from the object.
        /// </summary>
        /// <param name="value">The object cast from a string.</param>
        /// <returns>Returns string.Empty when the value is DBNull.</returns>
        public static string GetString(object value)
        {
            // Unlike GetString(int, IDataRecord), DBNull here becomes an empty string, not null.
            if (DBNull.Value == value)
            {
                return string.Empty;
            }

            // A non-string value throws InvalidCastException.
            return (string)value;
        }

        /// <summary>
        /// Validates whether the date falls with the proper range.
        /// </summary>
        /// <param name="dateTime">The date to validate.</param>
        /// <returns>True when the date is valid; otherwise False.</returns>
        public static bool IsValidDateTime(DateTime dateTime)
        {
            // The maximum is midnight on 31 Dec 9999, so any later time on that day fails the
            // check. For example, 9999-12-31 12:00 is rejected.
            var maxDate = new DateTime(9999, 12, 31);
            var minDate = new DateTime(1753, 1, 1);
            return dateTime >= minDate && dateTime <= maxDate;
        }

        /// <summary>
        /// Gets the value as boolean from the specified field.
        /// </summary>
        /// <param name="fieldName">The name of the field to search for. This string is case insensitive.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns null if the field name does not exist.</returns>
        public static bool? TryGetBoolean(string fieldName, IDataRecord record)
        {
            // A missing column gives null. A present column holding DBNull gives false.
            if (record.TryGetOrdinal(fieldName, out int ordinal))
            {
                return GetBoolean(ordinal, record);
            }

            return null;
        }

        /// <summary>
        /// Gets the value as string from the specified field.
        /// </summary>
        /// <param name="fieldName">The name of the field to search for. This string is case insensitive.</param>
        /// <param name="record">Contains the data conversion methods.</param>
        /// <returns>Returns null if the field name does not exist.</returns>
        public static string TryGetString(string fieldName, IDataRecord record)
        {
            // Both a missing column and a DBNull value give null.
            if (record.TryGetOrdinal(fieldName, out int ordinal))
            {
                return GetString(ordinal, record);
            }

            return null;
        }

        /// <summary>
        /// Gets the value of the nullable as an object.
        /// </summary>
        /// <typeparam name="T">The primitive type.</typeparam>
        /// <param name="val">The nullable value.</param>
        /// <returns>The boxed value, or null if the value is null.</returns>
        public static object UnwrapNullable<T>(T? val)
            where T : struct
        {
            // Boxing a Nullable with no value gives null. A value is boxed as T, not as T?.
            return val;
        }
    }
}
