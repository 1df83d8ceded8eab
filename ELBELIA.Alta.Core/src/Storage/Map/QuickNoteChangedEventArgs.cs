/*
 * AsyncEventArgs-based event data for a note change: the plot key, the note text and the
 * RepetitiveId day it belongs to, all three read-only after construction.
 */
namespace ELBELIA.Alta.Storage.Map;

using ELBELIA.Alta.Map;
using DorneBex.Mvvm;

#pragma warning disable
public class QuickNoteChangedEventArgs : AsyncEventArgs
{
    public QuickNoteChangedEventArgs( PlotKey plotKey, string note, RepetitiveId repetitiveId )
    {
        PlotKey = plotKey;
        Note = note;
        RepetitiveId = repetitiveId;
    }

    public string Note                { get; }
    public PlotKey PlotKey            { get; }
    public RepetitiveId RepetitiveId  { get; }
}
