/*
 * Finds a column's ordinal by name, returning false rather than throwing when the column is
 * missing.
 */
using System.Data;
using System;

namespace DorneBex.Core.Data
{
    public static class DataRecordExtensions
    {
        public static bool TryGetOrdinal(this IDataRecord record, string columName, out int ordinal)
        {
            try
            {
                // Only IndexOutOfRangeException, which GetOrdinal throws for an unknown name, is
                // caught; other exceptions propagate.
                ordinal = record.GetOrdinal(columName);
                return true;
            }
            catch(IndexOutOfRangeException)
            {
                ordinal = -1;
                return false;
            }
        }
    }
}
