/*
 * AsyncEventArgs-based event data carrying one key, of whatever type the event needs, that names
 * the changed data.
 */
namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Map;
using DorneBex.Mvvm;

public class PlotDataChangedEventArgs<T> : AsyncEventArgs
{
    public PlotDataChangedEventArgs( T dataKey )
    {
        DataKey = dataKey;
    }

    public T DataKey { get; }
}
