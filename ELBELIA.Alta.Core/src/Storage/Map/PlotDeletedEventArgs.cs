/*
 * AsyncEventArgs-based event data carrying the key of the deleted plot, set once at construction.
 */
namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Map;
using DorneBex.Mvvm;

public class PlotDeletedEventArgs : AsyncEventArgs
{
    public PlotDeletedEventArgs( PlotKey pk )
    {
        PlotKey = pk;
    }

    public PlotKey PlotKey { get; }
}
