// Stand-in for System.Data.SqlServerCe's SqlCeUpdatableRecord: one row's values, readable and
// settable by ordinal; a SqlCeResultSet writes the values set to the SQLite table.
using System.Data.SqlTypes;
using System.Globalization;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeUpdatableRecord : IDataRecord
    {
        private readonly string[] _names;
        private readonly string[] _types;

        internal SqlCeUpdatableRecord(string[] names, string[] types, object[] values, long rowId)
        {
            _names = names;
            _types = types;
            Values = values;
            RowId = rowId;
            Changed = new bool[values.Length];
            Defaulted = new bool[values.Length];
        }

        internal object[] Values { get; }

        /// <summary>
        /// Columns given a value since the row was read.
        /// </summary>
        internal bool[] Changed { get; }

        /// <summary>
        /// Columns to be written with their default.
        /// </summary>
        internal bool[] Defaulted { get; }

        internal long RowId { get; }

        public int FieldCount => _names.Length;

        public object this[int i] => GetValue(i);

        public object this[string name] => GetValue(GetOrdinal(name));

        public bool GetBoolean(int i) => Convert.ToBoolean(NotNull(i), CultureInfo.InvariantCulture);

        public byte GetByte(int i) => Convert.ToByte(NotNull(i), CultureInfo.InvariantCulture);

        public long GetBytes(int i, long fieldOffset, byte[]? buffer, int bufferoffset, int length)
        {
            var data = (byte[])NotNull(i);
            if (buffer is null)
            {
                return data.Length;
            }

            var count = (int)Math.Max(0, Math.Min(length, data.Length - fieldOffset));
            Array.Copy(data, fieldOffset, buffer, bufferoffset, count);
            return count;
        }

        public char GetChar(int i) => NotNull(i) is string s ? s[0] : Convert.ToChar(Values[i], CultureInfo.InvariantCulture);

        public long GetChars(int i, long fieldoffset, char[]? buffer, int bufferoffset, int length)
        {
            var data = GetString(i);
            if (buffer is null)
            {
                return data.Length;
            }

            var count = (int)Math.Max(0, Math.Min(length, data.Length - fieldoffset));
            data.CopyTo((int)fieldoffset, buffer, bufferoffset, count);
            return count;
        }

        public IDataReader GetData(int i) => throw new NotSupportedException();

        public string GetDataTypeName(int i) => _types[i];

        public DateTime GetDateTime(int i) => Convert.ToDateTime(NotNull(i), CultureInfo.InvariantCulture);

        public decimal GetDecimal(int i) => Convert.ToDecimal(NotNull(i), CultureInfo.InvariantCulture);

        public double GetDouble(int i) => Convert.ToDouble(NotNull(i), CultureInfo.InvariantCulture);

        /// <summary>
        /// The type comes from the value held now, and DBNull gives object. The library's record
        /// gives the column's declared type whatever the value is.
        /// </summary>
        public Type GetFieldType(int i) => Values[i] is DBNull ? typeof(object) : Values[i].GetType();

        public float GetFloat(int i) => Convert.ToSingle(NotNull(i), CultureInfo.InvariantCulture);

        public Guid GetGuid(int i) => NotNull(i) switch
        {
            Guid guid => guid,
            byte[] bytes => new Guid(bytes),
            var value => Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!)
        };

        public short GetInt16(int i) => Convert.ToInt16(NotNull(i), CultureInfo.InvariantCulture);

        public int GetInt32(int i) => Convert.ToInt32(NotNull(i), CultureInfo.InvariantCulture);

        public long GetInt64(int i) => Convert.ToInt64(NotNull(i), CultureInfo.InvariantCulture);

        public string GetName(int i) => _names[i];

        public int GetOrdinal(string name) => GetOrdinal(_names, name);

        public string GetString(int i) => NotNull(i) as string ?? Convert.ToString(Values[i], CultureInfo.InvariantCulture)!;

        public object GetValue(int i) => Values[i];

        public int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, Values.Length);
            Array.Copy(Values, values, count);
            return count;
        }

        public bool IsDBNull(int i) => Values[i] is DBNull;

        public void SetBoolean(int ordinal, bool value) => Set(ordinal, value);

        public void SetByte(int ordinal, byte value) => Set(ordinal, value);

        public void SetBytes(int ordinal, long dataIndex, byte[] buffer, int bufferIndex, int length)
        {
            var existing = Values[ordinal] as byte[] ?? Array.Empty<byte>();
            var data = new byte[Math.Max(existing.Length, dataIndex + length)];
            existing.CopyTo(data, 0);
            Array.Copy(buffer, bufferIndex, data, dataIndex, length);
            Set(ordinal, data);
        }

        public void SetChar(int ordinal, char value) => Set(ordinal, value.ToString());

        public void SetChars(int ordinal, long dataIndex, char[] buffer, int bufferIndex, int length)
        {
            var existing = (Values[ordinal] as string ?? string.Empty).ToCharArray();
            var data = new char[Math.Max(existing.Length, dataIndex + length)];
            existing.CopyTo(data, 0);
            Array.Copy(buffer, bufferIndex, data, dataIndex, length);
            Set(ordinal, new string(data));
        }

        public void SetDateTime(int ordinal, DateTime value) => Set(ordinal, value);

        public void SetDecimal(int ordinal, decimal value) => Set(ordinal, value);

        public void SetDefault(int ordinal)
        {
            Values[ordinal] = DBNull.Value;
            Changed[ordinal] = false;
            Defaulted[ordinal] = true;
        }

        public void SetDouble(int ordinal, double value) => Set(ordinal, value);

        public void SetFloat(int ordinal, float value) => Set(ordinal, value);

        public void SetGuid(int ordinal, Guid value) => Set(ordinal, value);

        public void SetInt16(int ordinal, short value) => Set(ordinal, value);

        public void SetInt32(int ordinal, int value) => Set(ordinal, value);

        public void SetInt64(int ordinal, long value) => Set(ordinal, value);

        public void SetString(int ordinal, string? value) => Set(ordinal, (object?)value ?? DBNull.Value);

        public void SetValue(int ordinal, object? value) => Set(ordinal, value ?? DBNull.Value);

        public int SetValues(object[] values)
        {
            var count = Math.Min(values.Length, Values.Length);
            for (var i = 0; i < count; i++)
            {
                SetValue(i, values[i]);
            }

            return count;
        }

        internal static int GetOrdinal(string[] names, string name)
        {
            var ordinal = Array.FindIndex(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return ordinal >= 0 ? ordinal : throw new IndexOutOfRangeException(name);
        }

        private object NotNull(int i)
            => Values[i] is DBNull ? throw new SqlNullValueException() : Values[i];

        private void Set(int ordinal, object value)
        {
            Values[ordinal] = value;
            Changed[ordinal] = true;
            Defaulted[ordinal] = false;
        }
    }
}
