/*
 * Ways a SQL Compact database file can be opened; LoadSchema requests Exclusive.
 */
namespace DorneBex.Data.SqlCe
{
    public enum SqlCeFileMode
    {
        ReadWrite = 0,
        ReadOnly = 1,
        Exclusive = 2,
        SharedRead = 3
    }
}
