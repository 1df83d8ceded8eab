/*
 * Exception that carries the object that failed to push and its error text; no message is passed
 * to the base.
 */
using DorneBex.DataSync.Model;

namespace DorneBex.DataSync.CloudSync;

public class FailedToPushItemException : Exception
{
    public FailedToPushItemException(UintaObject item, string error)
    {
        Item = item;
        Error = error;
    }

    public UintaObject Item { get; init; }

    public string Error { get; init; }
}
