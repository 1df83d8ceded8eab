/*
 * Kinds of data change, numbered explicitly from zero through three.
 */
namespace DorneBex.DataSync;

public enum ChangeType
{
    Insert = 0,
    Update = 1,
    Delete = 2,
    Upsert = 3,
}
