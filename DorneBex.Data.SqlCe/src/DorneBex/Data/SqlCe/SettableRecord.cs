/*
 * Adapts either a SqlCeResultSet or a SqlCeUpdatableRecord to ISettableRecord, so callers can
 * write column values without knowing which of the two they hold. Each constructor fills one of
 * the two private fields and leaves the other null. Every setter calls the same setter on both
 * fields through null checks, so only the wrapped object receives the call. The wrapped object is
 * also exposed as an IDataRecord for reads and name lookups. The name-based TrySet methods first
 * resolve a column name to an ordinal and write nothing when that fails.
 */
using System.Data;
using System.Data.SqlServerCe;
using DorneBex.Core.Data;

namespace DorneBex.Data.SqlCe
{
    public class SettableRecord : ISettableRecord
    {
        /// <summary>
        /// Set only by the result-set constructor; it stays null when the instance wraps an
        /// updatable record.
        /// </summary>
        private readonly SqlCeResultSet _resultSet;
        /// <summary>
        /// Set only by the updatable-record constructor; it stays null when the instance wraps a
        /// result set.
        /// </summary>
        private readonly SqlCeUpdatableRecord _updatableRecord;

        public SettableRecord(SqlCeResultSet resultSet)
        {
            _resultSet = resultSet ?? throw new ArgumentNullException(nameof(resultSet));
            // Both SqlCe types implement IDataRecord, so Record gives read access to the same
            // object the setters write to.
            Record = resultSet;
        }

        public SettableRecord(SqlCeUpdatableRecord updatableRecord)
        {
            _updatableRecord = updatableRecord ?? throw new ArgumentNullException(nameof(updatableRecord));
            Record = updatableRecord;
        }

        public IDataRecord Record { get; }

        public void SetBoolean(int ordinal, bool value)
        {
            // Because one field is always null, exactly one of these two lines does any work; each
            // setter below follows the same pattern.
            _updatableRecord?.SetBoolean(ordinal, value);
            _resultSet?.SetBoolean(ordinal, value);
        }

        public void SetByte(int ordinal, byte value)
        {
            _updatableRecord?.SetByte(ordinal, value);
            _resultSet?.SetByte(ordinal, value);
        }

        /// <summary>
        /// dataIndex is the offset within the column value, while bufferIndex and length pick the
        /// slice of buffer; all of them are passed on unchanged.
        /// </summary>
        public void SetBytes(int ordinal, long dataIndex, byte[] buffer, int bufferIndex, int length)
        {
            _updatableRecord?.SetBytes(ordinal, dataIndex, buffer, bufferIndex, length);
            _resultSet?.SetBytes(ordinal, dataIndex, buffer, bufferIndex, length);
        }

        public void SetChar(int ordinal, char value)
        {
            _updatableRecord?.SetChar(ordinal, value);
            _resultSet?.SetChar(ordinal, value);
        }

        public void SetChars(int ordinal, long dataIndex, char[] buffer, int bufferIndex, int length)
        {
            _updatableRecord?.SetChars(ordinal, dataIndex, buffer, bufferIndex, length);
            _resultSet?.SetChars(ordinal, dataIndex, buffer, bufferIndex, length);
        }

        public void SetDateTime(int ordinal, DateTime value)
        {
            _updatableRecord?.SetDateTime(ordinal, value);
            _resultSet?.SetDateTime(ordinal, value);
        }

        public void SetDecimal(int ordinal, decimal value)
        {
            _updatableRecord?.SetDecimal(ordinal, value);
            _resultSet?.SetDecimal(ordinal, value);
        }

        public void SetDefault(int ordinal)
        {
            _updatableRecord?.SetDefault(ordinal);
            _resultSet?.SetDefault(ordinal);
        }

        public void SetDouble(int ordinal, double value)
        {
            _updatableRecord?.SetDouble(ordinal, value);
            _resultSet?.SetDouble(ordinal, value);
        }

        public void SetFloat(int ordinal, float value)
        {
            _updatableRecord?.SetFloat(ordinal, value);
            _resultSet?.SetFloat(ordinal, value);
        }

        public void SetGuid(int ordinal, Guid value)
        {
            _updatableRecord?.SetGuid(ordinal, value);
            _resultSet?.SetGuid(ordinal, value);
        }

        public void SetInt16(int ordinal, short value)
        {
            _updatableRecord?.SetInt16(ordinal, value);
            _resultSet?.SetInt16(ordinal, value);
        }

        public void SetInt32(int ordinal, int value)
        {
            _updatableRecord?.SetInt32(ordinal, value);
            _resultSet?.SetInt32(ordinal, value);
        }

        public void SetInt64(int ordinal, long value)
        {
            _updatableRecord?.SetInt64(ordinal, value);
            _resultSet?.SetInt64(ordinal, value);
        }

        /// <summary>
        /// Null and the empty string both become a database null, so SetString(2, "") turns into
        /// SetValue(2, null) while SetString(2, "a") writes "a". A whitespace-only string is not
        /// empty and is written as text.
        /// </summary>
        public void SetString(int ordinal, string value)
        {
            if (_updatableRecord != null)
            {
                if (string.IsNullOrEmpty(value))
                {
                    _updatableRecord.SetValue(ordinal, null);
                }
                else
                {
                    _updatableRecord.SetString(ordinal, value);
                }
            }

            if (_resultSet != null)
            {
                if (string.IsNullOrEmpty(value))
                {
                    _resultSet.SetValue(ordinal, null);
                }
                else
                {
                    _resultSet.SetString(ordinal, value);
                }
            }
        }

        public void SetValue(int ordinal, object value)
        {
            _updatableRecord?.SetValue(ordinal, value);
            _resultSet?.SetValue(ordinal, value);
        }

        /// <summary>
        /// The array goes to the wrapped record unchanged, and this class maps no columns itself.
        /// </summary>
        public void SetValues(object[] values)
        {
            _updatableRecord?.SetValues(values);
            _resultSet?.SetValues(values);
        }

        /// <summary>
        /// Resolves fieldName to an ordinal on the wrapped record and writes through the
        /// ordinal-based setter; it returns true only after that write.
        /// </summary>
        public bool TrySetBoolean(string fieldName, bool value)
        {
            // These starting values mean "not found", so the method returns false unless a lookup
            // succeeds.
            var ordinal = 0;
            var success = false;

            if (_updatableRecord != null)
            {
                success = _updatableRecord.TryGetOrdinal(fieldName, out ordinal);
            }

            // Only one of the two blocks runs because only one field is non-null, so success and
            // ordinal both come from the wrapped record.
            if (_resultSet != null)
            {
                success = _resultSet.TryGetOrdinal(fieldName, out ordinal);
            }

            // A failed lookup or a negative ordinal is refused; the first column (ordinal 0) can
            // be set by name.
            if (!success || ordinal < 0)
            {
                return false;
            }

            _updatableRecord?.SetBoolean(ordinal, value);
            _resultSet?.SetBoolean(ordinal, value);

            return true;
        }

        /// <summary>
        /// Same lookup rule as TrySetBoolean: a missing name returns false without
        /// writing.
        /// </summary>
        public bool TrySetInt16(string fieldName, short value)
        {
            var ordinal = 0;
            var success = false;

            if (_updatableRecord != null)
            {
                success = _updatableRecord.TryGetOrdinal(fieldName, out ordinal);
            }

            if (_resultSet != null)
            {
                success = _resultSet.TryGetOrdinal(fieldName, out ordinal);
            }

            if (!success || ordinal < 0)
            {
                return false;
            }

            _updatableRecord?.SetInt16(ordinal, value);
            _resultSet?.SetInt16(ordinal, value);

            return true;
        }

        /// <summary>
        /// Writes through the wrapped record's own SetString rather than this class's SetString, so
        /// null and empty strings are passed on instead of becoming a database null.
        /// </summary>
        public bool TrySetString(string fieldName, string value)
        {
            var ordinal = 0;
            var success = false;

            if (_updatableRecord != null)
            {
                success = _updatableRecord.TryGetOrdinal(fieldName, out ordinal);
            }

            if (_resultSet != null)
            {
                success = _resultSet.TryGetOrdinal(fieldName, out ordinal);
            }

            if (!success || ordinal < 0)
            {
                return false;
            }

            _updatableRecord?.SetString(ordinal, value);
            _resultSet?.SetString(ordinal, value);

            return true;
        }
    }
}
