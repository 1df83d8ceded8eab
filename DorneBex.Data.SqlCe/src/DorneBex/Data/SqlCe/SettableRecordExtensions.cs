/*
 * Adds extension methods that wrap the two SqlCe record types in a SettableRecord and look up a
 * column ordinal by name without throwing for an unknown name.
 */
using System.Data.SqlServerCe;

namespace DorneBex.Data.SqlCe
{
    public static class SettableRecordExtensions
    {
        public static SettableRecord ToSettableRecord(this SqlCeResultSet resultSet)
        {
            return new SettableRecord(resultSet);
        }

        public static SettableRecord ToSettableRecord(this SqlCeUpdatableRecord updatableRecord)
        {
            return new SettableRecord(updatableRecord);
        }

        /// <summary>
        /// An IDataRecord's GetOrdinal throws IndexOutOfRangeException for an unknown name; that
        /// case returns false with ordinal -1, and any other exception propagates.
        /// </summary>
        public static bool TryGetOrdinal(this ISettableRecord record, string columName, out int ordinal)
        {
            try
            {
                ordinal = record.Record.GetOrdinal(columName);
                return true;
            }
            catch (IndexOutOfRangeException)
            {
                ordinal = -1;
                return false;
            }
        }
    }
}
