/*
 * AsyncEventArgs-based event data carrying the saved Plot object, set once at construction.
 */
namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Map;
using DorneBex.Mvvm;

public class PlotSavedEventArgs : AsyncEventArgs
{
    public PlotSavedEventArgs( Plot plot )
    {
        Plot = plot;
    }

    public Plot Plot { get; }
}
