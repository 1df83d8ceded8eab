/*
 * Bit flags for a plot's content that combine bitwise, for example HasGrainGageData | HasEdit
 * gives 1 + 8 = 9; Default is its own bit, 32, not the zero value.
 */
using System;

namespace ELBELIA.Alta.Spatial
{
    [Flags]
    public enum PlotStyle
    {
        None = 0,
        HasGrainGageData = 1,
        HasQuickNoteData = 2,
        HasCombineObservations = 4,
        HasEdit = 8,
        IsFiller = 16,
        Default = 32
    }
}
