/*
 * Describes a record whose columns are written by zero-based ordinal, through typed setters, a
 * setter that restores a column's default, and a bulk SetValues, with the same data readable
 * through Record. The three TrySet methods take a column name instead and return a bool reporting
 * the outcome.
 */
using System;
using System.Data;

namespace DorneBex.Data.SqlCe
{
    public interface ISettableRecord
    {
        IDataRecord Record { get; }

        void SetBoolean(int ordinal, bool value);

        void SetByte(int ordinal, byte value);

        /// <summary>
        /// Follows the IDataRecord.GetBytes argument pattern: length bytes from buffer at
        /// bufferIndex, placed at dataIndex in the column.
        /// </summary>
        void SetBytes(int ordinal, long dataIndex, byte[] buffer, int bufferIndex, int length);

        void SetChar(int ordinal, char value);

        void SetChars(int ordinal, long dataIndex, char[] buffer, int bufferIndex, int length);

        void SetDateTime(int ordinal, DateTime value);

        void SetDecimal(int ordinal, decimal value);

        void SetDefault(int ordinal);

        void SetDouble(int ordinal, double value);

        void SetFloat(int ordinal, float value);

        void SetGuid(int ordinal, Guid value);

        void SetInt16(int ordinal, short value);

        void SetInt32(int ordinal, int value);

        void SetInt64(int ordinal, long value);

        void SetString(int ordinal, string value);

        void SetValue(int ordinal, object value);

        void SetValues(object[] values);

        bool TrySetBoolean(string fieldName, bool value);

        bool TrySetInt16(string fieldName, short value);

        bool TrySetString(string fieldName, string value);
    }
}
